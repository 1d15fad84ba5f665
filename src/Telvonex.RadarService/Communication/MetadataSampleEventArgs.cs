/*
 * Event arguments carrying one metadata sample as a string, fixed when the arguments are
 * constructed.
 */
using System;

namespace Telvonex.RadarService.Communication
{
    public class MetadataSampleEventArgs : EventArgs
    {
        public MetadataSampleEventArgs(string data)
        {
            Data = data;
        }

        public string Data { get; private set; }
    }
}
