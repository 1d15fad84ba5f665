#pragma warning disable 1591

namespace TelvonexMediaParserLib
{
    using System;
    using System.Runtime.InteropServices;
    using System.Runtime.InteropServices.ComTypes;
    
    /// <summary>
    /// <see cref="T:TelvonexMediaParserLib.ITelvonexMediaParserEvents_OnMetaDataSampleEventHandler" />
    /// </summary>
    [TypeIdentifierAttribute("951BE58F-1EF5-4ECF-9556-4A350EADE8A8", "TelvonexMediaParserLib.ITelvonexMediaParserEvents_OnMetaDataSample" +
        "EventHandler")]
    public delegate void ITelvonexMediaParserEvents_OnMetaDataSampleEventHandler([InAttribute()] int CookieID, [InAttribute()] int SampleType, [InAttribute()] int SampleFlags, [InAttribute()] ulong StartTime, [InAttribute()] ulong StopTime, [InAttribute()] [MarshalAs(UnmanagedType.BStr)] string MetaData);
    
    /// <summary>
    /// <see cref="T:TelvonexMediaParserLib.ITelvonexMediaParserEvents_OnErrorEventHandler" />
    /// </summary>
    [TypeIdentifierAttribute("951BE58F-1EF5-4ECF-9556-4A350EADE8A8", "TelvonexMediaParserLib.ITelvonexMediaParserEvents_OnErrorEventHandler")]
    public delegate void ITelvonexMediaParserEvents_OnErrorEventHandler([InAttribute()] int ErrorCode);
}
#pragma warning restore 1591
