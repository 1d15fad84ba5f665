/*
 * Contract for a radar metadata source: Start and Stop control it, GetRadarDeviceStatus reports
 * its status, and events deliver status changes and metadata streams with exclude-area polygons.
 */
using Telvonex.LoggerRegistryConfig;
using Telvonex.RadarTracker.Communication;
using Telvonex.RadarTracker.Metadata;
using Telvonex.RadarTracker.Tracking;
using Telvonex.RadarTracker.Network;

namespace Telvonex.RadarTracker.Service
{
	public delegate void RadarDeviceStateChangedDelegate();
	public delegate void RadarMetadataDelegate(MetadataStream metadataStream, PolygonListPoints excludeAreaPolygonList);
	public interface IRadarMetadata
	{
		event RadarDeviceStateChangedDelegate OnRadarDeviceStateChangedDelegate;
		event RadarMetadataDelegate OnRadarMetadataDelegate;

		void Stop();
		void Start();
		
		DeviceState GetRadarDeviceStatus();
	}
}
