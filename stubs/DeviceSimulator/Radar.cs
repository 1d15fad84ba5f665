// Stands in for the radar and PTZ camera devices, which cannot be had here:
// the radar, which streams the scenario's objects and events and answers its filter areas.
using System.Linq;
using System.Net;
using System.Security;
using System.Text;

namespace DeviceSimulator
{
    internal class Radar : SimulatedDevice
    {
        private readonly Scenario scenario;

        public Radar(int port, string user, string password, Scenario scenario)
            : base(port, user, password)
        {
            this.scenario = scenario;
        }

        protected override void Handle(HttpListenerContext context)
        {
            var request = context.Request;
            switch (request.Url.AbsolutePath)
            {
                case "/telvonex-media/media.amp" when request.QueryString["analytics"] != null:
                    var eventsSent = 0;
                    Stream(context.Response, seconds =>
                    {
                        var text = new StringBuilder();
                        for (; eventsSent < scenario.Events.Count && scenario.Events[eventsSent].Seconds <= seconds; eventsSent++)
                        {
                            text.Append(EventDocument(scenario.Events[eventsSent]));
                        }

                        return text.Append(FrameDocument(seconds)).ToString();
                    });
                    break;
                case "/telvonex-cgi/radar/filterareas.cgi":
                    Answer(context.Response, FilterAreasDocument(), "text/xml");
                    break;
                case "/telvonex-cgi/param.cgi":
                    Answer(context.Response, "OK");
                    break;
                default:
                    NotFound(context.Response);
                    break;
            }
        }

        private string FrameDocument(double seconds)
        {
            var text = new StringBuilder(StreamStart).Append($"<tt:VideoAnalytics><tt:Frame UtcTime=\"{UtcNow}\">");
            foreach (var o in scenario.Objects)
            {
                text.Append($"<tt:Object ObjectId=\"{o.Id}\"><tt:Appearance><tt:Shape><tt:CenterOfGravity ")
                    .Append($"x=\"{Format(o.X + o.VelocityX * seconds)}\" y=\"{Format(o.Y + o.VelocityY * seconds)}\"/></tt:Shape>")
                    .Append($"<tt:Class><tt:Type Likelihood=\"0.8\">{SecurityElement.Escape(o.Class)}</tt:Type></tt:Class></tt:Appearance><tt:Behaviour>")
                    .Append(string.Concat(o.ScenarioIds.Select(id => $"<tt:Scenario Id=\"{id}\"/>")))
                    .Append("</tt:Behaviour></tt:Object>");
            }

            return text.Append("</tt:Frame></tt:VideoAnalytics>").Append(StreamEnd).ToString();
        }

        private static string EventDocument(Scenario.SceneEvent e)
        {
            return StreamStart +
                   $"<tt:Event><wsnt:NotificationMessage><wsnt:Topic>{SecurityElement.Escape(e.Topic)}</wsnt:Topic>" +
                   $"<wsnt:Message><tt:Message UtcTime=\"{UtcNow}\"><tt:Source>{SimpleItems(e.Source)}</tt:Source>" +
                   $"<tt:Data>{SimpleItems(e.Data)}</tt:Data></tt:Message></wsnt:Message></wsnt:NotificationMessage></tt:Event>" +
                   StreamEnd;
        }

        private static string SimpleItems(string[][] items)
        {
            return string.Concat(items.Select(i =>
                $"<tt:SimpleItem Name=\"{SecurityElement.Escape(i[0])}\" Value=\"{SecurityElement.Escape(i[1])}\"/>"));
        }

        private string FilterAreasDocument()
        {
            if (scenario.FilterAreas.Count == 0)
            {
                return "<FilterAreas/>";
            }

            var text = new StringBuilder("<FilterAreas>");
            for (var i = 0; i < scenario.FilterAreas.Count; i++)
            {
                text.Append($"<FilterArea Id=\"{i + 1}\">")
                    .Append(string.Concat(scenario.FilterAreas[i].Select(p => $"<Point x=\"{p[0]}\" y=\"{p[1]}\"/>")))
                    .Append("</FilterArea>");
            }

            return text.Append("</FilterAreas>").ToString();
        }
    }
}
