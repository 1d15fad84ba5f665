/*
 * Parses a metadata XML string and reports failure by returning false.
 */
namespace Telvonex.RadarTracker.MetadataFormat
{
    public interface IMetadataService
    {
        bool TryGetMetadataEventFormat(string xml, out MetadataEventFormat metadataEventFormat);
    }
}
