/*
 * Replays recorded radar metadata from a file, raising one metadata event per VideoAnalytics frame
 * at the pace given by the frames' own UTC timestamps. Run starts a background loop that reads the
 * file from the top again and again. Stop signals abortEvent, which ends the loop through an
 * OperationCanceledException. Any other failure sets isErrors, which ends the loop and makes
 * DeviceState report EosError. Each frame is rebuilt into a standalone document before parsing:
 * the file's first line, then the frame's lines, then a closing MetadataStream tag. Metadata
 * raised by the base reader is passed on only when it carries no VideoAnalytics.
 */
using Telvonex.LoggerRegistryConfig;
using Telvonex.RadarTracker.Metadata;
using Telvonex.RadarTracker.Service;
using Telvonex.RadarTracker.Tracking;
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Telvonex.RadarService.Communication
{
    internal class RadarMetadataPlayback
        : RadarMetadataReader, IDisposable
    {
        /// <summary>
        /// Set by Stop and waited on between frames, so a stop cuts the pacing delay short instead
        /// of waiting for the next frame's time to come.
        /// </summary>
        readonly AutoResetEvent abortEvent = new AutoResetEvent(false);

        IMetadataService metadataService;

        string file;
        string radarId;

        /// <summary>
        /// Nothing in this class clears this flag once it is set, so playback stays stopped and
        /// DeviceState keeps reporting EosError.
        /// </summary>
        bool isErrors;

        /// <summary>
        /// Filled in on each pass over the file by ReadFromFile, and used by
        /// ReadNextDocumentFromStream to wrap every frame into a complete document.
        /// </summary>
        string documentHeader;
        string documentFooter;

        public RadarMetadataPlayback(TrackerUnit radar, string file)
            : base(radar)
        {
            radarId = radar.Device.SerialNumber;
            this.file = file;

            this.metadataService = new MetadataService();
            // The base events are handled here so they can be filtered and raised again through
            // this class's overriding events.
            base.OnRadarMetadata += RadarMetadataPlayback_OnRadarMetadata;
            base.OnDeviceStateChanged += RadarMetadataPlayback_OnDeviceStateChanged;
        }

        public override event MetadataEventHandler OnRadarMetadata;
        public override event EventHandler OnDeviceStateChanged;

        public override DeviceState DeviceState => isErrors ? new DeviceState(radarId, DeviceStatus.EosError) : base.DeviceState;

        public override void Run()
        {
            // The returned task is not awaited, so Run goes on to base.Run while the file loop
            // runs in the background.
            RunFileReadLoopAsync();
            base.Run();
        }

        public override void Stop()
        {
            abortEvent.Set();
            base.Stop();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                abortEvent.Dispose();
            }

            base.Dispose(disposing);
        }

        Task RunFileReadLoopAsync()
        {
            return Task.Run(() =>
            {
                bool stop = false;
                do
                {
                    try
                    {
                        ReadFromFile();
                    }
                    catch (EndOfStreamException)
                    {
                        // This is thrown when the file runs out while a frame is being sought or
                        // collected; the loop then reopens the file and plays it from the start.
                        // If the file instead ends right after a frame, ReadFromFile returns
                        // normally and the loop repeats in the same way.
                        Log.Info("End of radar data file reached. Restarting...");
                    }
                    catch (OperationCanceledException)
                    {
                        stop = true;
                    }
                    catch (Exception ex)
                    {
                        // This also catches a missing file, a header without MetadataStream
                        // (InvalidDataException) and an empty file, whose null first line fails
                        // the Contains call.
                        Log.Error("Failed to read radar data from file", ex);
                        isErrors = true;
                        OnDeviceStateChanged?.Invoke(this, EventArgs.Empty);
                    }
                }
                while (false == stop && false == isErrors);
            });
        }

        void ReadFromFile()
        {
            // Zero ticks means no anchor has been set yet; the first frame of each pass pairs its
            // recorded time with the current wall-clock time.
            DateTime fromStart = default(DateTime);
            DateTime fromNow = default(DateTime);

            using (var reader = new StreamReader(file))
            {
                string header = reader.ReadLine();
                if (false == header.Contains("<tt:MetadataStream"))
                {
                    throw new InvalidDataException();
                }

                documentHeader = header;
                documentFooter = "</tt:MetadataStream>";

                do
                {
                    var document = ReadNextDocumentFromStream(reader);
                    var metadataStream = metadataService.Read(new MemoryStream(Encoding.UTF8.GetBytes(document)));

                    if (fromStart.Ticks == 0)
                    {
                        fromStart = metadataStream.VideoAnalytics.Frame.UtcTime;
                        fromNow = DateTime.Now;
                    }

                    // Example: the first frame was recorded at 12:00:00.000 UTC and played at wall
                    // time T. A frame stamped 12:00:02.500 is due at T+2.5 s; if 1 s has already
                    // gone by, the wait is 1500 ms. A late frame gives a negative span, which
                    // Math.Max clamps to 0, so it is raised at once.
                    var distanceFromStart = metadataStream.VideoAnalytics.Frame.UtcTime - fromStart;
                    var timeLeft = fromNow + distanceFromStart - DateTime.Now;

                    // WaitOne returns true only if Stop signalled during the wait, and the frame
                    // is then dropped.
                    if (abortEvent.WaitOne(Math.Max(0, (int)timeLeft.TotalMilliseconds)))
                    {
                        throw new OperationCanceledException();
                    }

                    OnRadarMetadata?.Invoke(this, new MetadataEventArgs(metadataStream));
                }
                while (false == reader.EndOfStream);
            }
        }

        /// <summary>
        /// Skips lines until one contains the opening VideoAnalytics tag, then appends lines up to
        /// and including the one with the closing tag. The lines are joined without newlines, and
        /// EndOfStreamException is thrown if the file ends first.
        /// </summary>
        string ReadNextDocumentFromStream(StreamReader streamReader)
        {
            string document = documentHeader;
            string line;

            do
            {
                if (streamReader.EndOfStream)
                {
                    throw new EndOfStreamException();
                }

                line = streamReader.ReadLine();
            }
            while (false == line.Contains("<tt:VideoAnalytics"));

            document += line;

            do
            {
                if (streamReader.EndOfStream)
                {
                    throw new EndOfStreamException();
                }

                line = streamReader.ReadLine();
                document += line;
            }
            while (false == line.Contains("</tt:VideoAnalytics>"));

            document += documentFooter;
            return document;
        }

        /// <summary>
        /// Base metadata that carries VideoAnalytics is dropped here, so frames reach subscribers
        /// only from the file loop.
        /// </summary>
        private void RadarMetadataPlayback_OnRadarMetadata(object sender, MetadataEventArgs e)
        {
            if (e.MetadataStream.VideoAnalytics == null)
            {
                OnRadarMetadata?.Invoke(this, new MetadataEventArgs(e.MetadataStream));
            }
        }

        private void RadarMetadataPlayback_OnDeviceStateChanged(object sender, EventArgs e)
        {
            OnDeviceStateChanged?.Invoke(this, EventArgs.Empty);
        }
    }
}
