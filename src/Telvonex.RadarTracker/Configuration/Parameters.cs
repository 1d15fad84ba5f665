/*
 * Holds the global settings, deserialized from XML by XmlSerializer. Properties that are missing
 * from the XML keep the initializer values shown here.
 */
using System;
using System.IO;
using System.Xml.Serialization;

namespace Telvonex.RadarTracker.Configuration
{
    public class Parameters
    {
        /// <summary>
        /// XmlSerializer skips this property because it is static; it is built from the application
        /// base directory.
        /// </summary>
        public static string ParameterFile => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Parameters.xml");

        public string ConfigurationFile { get; set; } = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Configuration.xml");

        public string ServiceUrl { get; set; } = "http://localhost:8095/";

        public bool AllowUntrustedCertificates { get; set; }

        public double ReturnToHomeTimeoutSeconds { get; set; } = 30;

        public double GhostObjectTimeoutMs { get; set; } = 2000;

        public TrackingParameters TrackingParameters { get; set; } = new TrackingParameters();

        public PidControllerParameters PidControllerParameters { get; set; } = new PidControllerParameters();

        public DebugParameters DebugParameters { get; set; } = new DebugParameters();

        /// <summary>
        /// Returns the full XML form of the current values, nested sections included.
        /// </summary>
        public override string ToString()
        {
            using (var writer = new StringWriter())
            {
                new XmlSerializer(typeof(Parameters)).Serialize(writer, this);
                return writer.ToString();
            }
        }
    }
}
