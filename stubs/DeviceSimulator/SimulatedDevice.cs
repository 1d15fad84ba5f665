// Stands in for the radar and PTZ camera devices, which cannot be had here:
// the HTTP side that every simulated device shares (listener, Basic authentication, streaming).
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Text;
using System.Threading;

namespace DeviceSimulator
{
    internal abstract class SimulatedDevice
    {
        protected const string StreamStart =
            "<tt:MetadataStream xmlns:tt=\"http://www.onvif.org/ver10/schema\" xmlns:wsnt=\"http://docs.oasis-open.org/wsn/b-2\">";

        protected const string StreamEnd = "</tt:MetadataStream>\n";

        private readonly HttpListener listener = new HttpListener();
        private readonly string expectedAuthorization;

        protected SimulatedDevice(int port, string user, string password)
        {
            Port = port;
            expectedAuthorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(user + ":" + password));
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        }

        protected int Port { get; }

        public void Start()
        {
            listener.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        protected abstract void Handle(HttpListenerContext context);

        protected static string UtcNow => DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);

        protected static string Format(double value)
        {
            return value.ToString("F3", CultureInfo.InvariantCulture);
        }

        protected static void NotFound(HttpListenerResponse response)
        {
            response.StatusCode = 404;
            Answer(response, "Not found");
        }

        protected static void Answer(HttpListenerResponse response, string text, string contentType = "text/plain")
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            response.ContentType = contentType;
            response.ContentLength64 = bytes.Length;
            response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        ///     Sends what <paramref name="documentsAt" /> gives for the seconds since the stream opened, 10 times a second,
        ///     until the client goes away (the write then throws).
        /// </summary>
        protected static void Stream(HttpListenerResponse response, Func<double, string> documentsAt)
        {
            response.ContentType = "application/xml";
            response.SendChunked = true;
            var clock = Stopwatch.StartNew();
            for (var tick = 0; ; tick++)
            {
                var bytes = Encoding.UTF8.GetBytes(documentsAt(clock.Elapsed.TotalSeconds));
                response.OutputStream.Write(bytes, 0, bytes.Length);
                response.OutputStream.Flush();
                var wait = (tick + 1) * 100 - clock.ElapsedMilliseconds;
                if (wait > 0)
                {
                    Thread.Sleep((int)wait);
                }
            }
        }

        private void Listen()
        {
            while (true)
            {
                var context = listener.GetContext();
                new Thread(() => Serve(context)) { IsBackground = true }.Start();
            }
        }

        private void Serve(HttpListenerContext context)
        {
            try
            {
                if (context.Request.Headers["Authorization"] != expectedAuthorization)
                {
                    context.Response.StatusCode = 401;
                    context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"device\"");
                    Answer(context.Response, "Unauthorized");
                }
                else
                {
                    Handle(context);
                }
            }
            catch (Exception)
            {
                // The client closed a stream.
            }
            finally
            {
                try
                {
                    context.Response.Close();
                }
                catch (Exception)
                {
                    // Already gone.
                }
            }
        }
    }
}
