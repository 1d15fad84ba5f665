// Stands in for the radar and PTZ camera devices, which cannot be had here:
// a PTZ camera that moves by the last continuous speeds it was given and streams its status.
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net;

namespace DeviceSimulator
{
    internal class Camera : SimulatedDevice
    {
        private readonly object stateLock = new object();
        private readonly Stopwatch clock = Stopwatch.StartNew();
        private double lastUpdate;
        private double pan;
        private double tilt;
        private double zoom;
        private double panSpeed;
        private double tiltSpeed;
        private double zoomSpeed;

        public Camera(int port, string user, string password)
            : base(port, user, password)
        {
        }

        protected override void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            switch (request.Url.AbsolutePath)
            {
                case "/telvonex-media/media.amp" when request.QueryString["ptz"] != null:
                    Stream(context.Response, seconds => StatusDocument());
                    break;
                case "/telvonex-cgi/com/ptz.cgi":
                    Console.WriteLine($"camera {Port}: {request.Url.Query.TrimStart('?')}");
                    Answer(context.Response, Command(request));
                    break;
                case "/telvonex-cgi/param.cgi":
                    Console.WriteLine($"camera {Port}: param.cgi {request.Url.Query.TrimStart('?')}");
                    Answer(context.Response, "OK");
                    break;
                default:
                    NotFound(context.Response);
                    break;
            }
        }

        private string Command(HttpListenerRequest request)
        {
            var query = request.QueryString;
            lock (stateLock)
            {
                Update();
                if (query["continuouspantiltmove"] is string panTilt)
                {
                    var speeds = panTilt.Split(',');
                    panSpeed = Number(speeds[0]);
                    tiltSpeed = Number(speeds[1]);
                }

                if (query["continuouszoommove"] is string zoomMove)
                {
                    zoomSpeed = Number(zoomMove);
                }

                if (query["move"] == "home")
                {
                    pan = tilt = zoom = panSpeed = tiltSpeed = zoomSpeed = 0;
                }

                switch (query["query"])
                {
                    case "position":
                        return $"pan={Format(pan)}\r\ntilt={Format(tilt)}\r\nzoom={(int)Math.Round(zoom * 19999)}\r\n";
                    case "limits":
                        return "MinFieldAngle=2.5\r\nMaxFieldAngle=60\r\nProportionalSpeedDisable=true\r\n";
                    default:
                        return "OK";
                }
            }
        }

        private string StatusDocument()
        {
            lock (stateLock)
            {
                Update();
                return StreamStart +
                       $"<tt:PTZ><tt:PTZStatus><tt:Position><tt:PanTilt x=\"{Ratio(pan / 180)}\" y=\"{Ratio(tilt / 90)}\"/>" +
                       $"<tt:Zoom x=\"{Ratio(zoom)}\"/></tt:Position><tt:MoveStatus>" +
                       $"<tt:PanTilt>{(panSpeed != 0 || tiltSpeed != 0 ? "MOVING" : "IDLE")}</tt:PanTilt>" +
                       $"<tt:Zoom>{(zoomSpeed != 0 ? "MOVING" : "IDLE")}</tt:Zoom></tt:MoveStatus>" +
                       $"<tt:UtcTime>{UtcNow}</tt:UtcTime></tt:PTZStatus></tt:PTZ>" +
                       StreamEnd;
            }
        }

        /// <summary>
        ///     Moves pan, tilt and zoom by the speeds over the time since the last update.
        /// </summary>
        private void Update()
        {
            var now = clock.Elapsed.TotalSeconds;
            var seconds = now - lastUpdate;
            lastUpdate = now;
            pan = ((pan + panSpeed * seconds + 180) % 360 + 360) % 360 - 180;
            tilt = Math.Max(-90, Math.Min(90, tilt + tiltSpeed * seconds));
            zoom = Math.Max(0, Math.Min(1, zoom + zoomSpeed / 200 * seconds));
        }

        private static double Number(string text)
        {
            return double.Parse(text, CultureInfo.InvariantCulture);
        }

        private static string Ratio(double value)
        {
            return value.ToString("0.######", CultureInfo.InvariantCulture);
        }
    }
}
