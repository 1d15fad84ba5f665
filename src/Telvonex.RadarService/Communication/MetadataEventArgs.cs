/*
 * Event arguments pairing a MetadataEventFormat with a group Guid; both are set once in the
 * constructor, and consumers can read them but not change them.
 */
using System;
using Telvonex.RadarTracker.MetadataFormat;

namespace Telvonex.RadarService.Communication
{
    public class MetadataEventArgs : EventArgs
    {
        public MetadataEventArgs(MetadataEventFormat metaDataEventFormat, Guid groupId)
        {
            MetaDataEventFormat = metaDataEventFormat;
            GroupId = groupId;
        }

        public Guid GroupId { get; private set; }
        public MetadataEventFormat MetaDataEventFormat { get; private set; }
    }
}
