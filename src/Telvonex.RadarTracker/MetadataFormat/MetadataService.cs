namespace Telvonex.RadarTracker.MetadataFormat
{
    public class MetadataService : IMetadataService
    {
        public bool TryGetMetadataEventFormat(string xml, out MetadataEventFormat metadataEventFormat) { throw new System.NotImplementedException(); }
    }
}
