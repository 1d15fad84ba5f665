using System;
using System.IO;
using System.Timers;
using System.Text;
using System.Threading;
using Telvonex.RadarTracker.Configuration;
using Telvonex.RadarTracker.Metadata;
using Telvonex.RadarTracker.Service;
using Telvonex.RadarTracker.Tracking;
using Telvonex.LoggerRegistryConfig;

namespace Telvonex.RadarService.ControlGroup
{
    /// <summary>
    /// Replays recorded radar metadata from a file at the recorded pace, restarting at the end of
    /// the file until Stop or an error.
    /// </summary>
    public class RadarMetadataPlayback : IRadarMetadata
    {
        private IMetadataService metadataService;
        private TrackerUnit radar;
        private string file;
        private bool isErrors;
        private string documentHeader;
        private string documentFooter;

        private AutoResetEvent eventHandle;

        public RadarMetadataPlayback(TrackerUnit radar, string file)
        {

            this.radar = radar;
            this.file = file;

            metadataService = new MetadataService();
            eventHandle = new AutoResetEvent(false);
        }

        public event RadarDeviceStateChangedDelegate OnRadarDeviceStateChangedDelegate;
        public event RadarMetadataDelegate OnRadarMetadataDelegate;

        public void Start()
        {
            if (OnRadarDeviceStateChangedDelegate != null)
            {
                OnRadarDeviceStateChangedDelegate();
            }

            // The loop ends only on Stop or on an error other than end of file. An error sets
            // isErrors, so GetRadarDeviceStatus reports ConnectionError.
            do
            {
                try
                {
                    isErrors = false;
                    ReadFromFile();
                }
                catch (EndOfStreamException)
                {
                    Log.Info("End of radar data file reached. Restarting...");
                }
                catch (OperationCanceledException)
                {
                    return;
                }
                catch(Exception exception)
                {
                    Log.Error("Failed to read radar data from file", exception);
                    isErrors = true;
                
                    if (OnRadarDeviceStateChangedDelegate != null)
                    {
                        OnRadarDeviceStateChangedDelegate();
                    }
                }

            } while (!isErrors);
        }

        public void Stop()
        {
            // Stop only takes effect at the next pacing wait in ReadFromFile.
            eventHandle.Set();
        }

        public DeviceState GetRadarDeviceStatus()
        {
            if (isErrors)
            {
                return new DeviceState(radar.Device.SerialNumber, DeviceStatus.ConnectionError);
            }
            if (radar.IsConfigured)
            {
                return new DeviceState(radar.Device.SerialNumber, DeviceStatus.OK);
            }
            return new DeviceState(radar.Device.SerialNumber, DeviceStatus.NotConfigured);
        }

        private void ReadFromFile()
        {
            DateTime initialTimestamp = new DateTime();
            DateTime initialTime = new DateTime();

            using (StreamReader streamReader = new StreamReader(file))
            {
                string line = streamReader.ReadLine();
                
                // The first line must hold the MetadataStream opening tag. It is reused as the
                // header of every rebuilt document.
                if (!line.Contains("<tt:MetadataStream"))
                {
                    throw new InvalidDataException();
                }

                documentHeader = line;
                documentFooter = "</tt:MetadataStream>";

                do
                {
                    string txtXmlStream = ReadNextDocumentFromStream(streamReader);

                    MetadataStream receive = this.metadataService.Read(new MemoryStream(Encoding.UTF8.GetBytes(txtXmlStream)));

                    // A default DateTime has zero ticks, which marks the first frame of each pass
                    // through the file.
                    if (initialTimestamp.Ticks == 0)
                    {
                        initialTimestamp = receive.VideoAnalytics.Frame.UtcTime;
                        initialTime = DateTime.Now;
                    }

                    TimeSpan FrameTimestampDiff = (receive.VideoAnalytics.Frame.UtcTime - initialTimestamp);
                    // If the first frame is at 10:00:00.0 and this one is at 10:00:01.5, it is due
                    // 1.5 s after replay began. A frame that is already late waits 0.
                    TimeSpan SyncDiff = initialTime + FrameTimestampDiff - DateTime.Now;

                    // WaitOne returns true only when Stop has set the event, so the pacing delay
                    // also serves as the cancellation point.
                    if (eventHandle.WaitOne(Math.Max(0, (int)SyncDiff.TotalMilliseconds)))
                    {
                        throw new OperationCanceledException();
                    }

                    if (OnRadarMetadataDelegate != null)
                    {
                        OnRadarMetadataDelegate(receive, null);
                    }

                } while (!streamReader.EndOfStream);
            }
        }

        /// <summary>
        /// Builds one standalone document from the header line, the lines of one VideoAnalytics
        /// block and the closing tag. Lines before the block are skipped, and running out of lines
        /// mid-block throws EndOfStreamException, which restarts playback.
        /// </summary>
        private string ReadNextDocumentFromStream(StreamReader streamReader)
        {
            string txtXmlStream = this.documentHeader;
            string line;

            do
            {
                if (streamReader.EndOfStream)
                {
                    throw new EndOfStreamException();
                }
                line = streamReader.ReadLine();

            } while (!line.Contains("<tt:VideoAnalytics"));

            txtXmlStream += line;

            do
            {
                if (streamReader.EndOfStream)
                {
                    throw new EndOfStreamException();
                }
                line = streamReader.ReadLine();
                txtXmlStream += line;

            } while (!line.Contains("</tt:VideoAnalytics>"));

            txtXmlStream += this.documentFooter;

            return txtXmlStream;
        }
    }
}
