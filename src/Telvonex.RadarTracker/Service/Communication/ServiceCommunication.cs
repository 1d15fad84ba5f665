/*
 * Holds the latest status and tracking snapshot per control group and answers client requests from
 * them. The SignalRServer calls Dispatch for each request on every registered instance. GET
 * requests read the stored snapshots into XML. POST requests raise the refresh and set-value
 * events, so those handlers run on the server's request thread. Snapshots are replaced whole,
 * keyed by group id, and are never removed here.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Xml.Linq;
using Telvonex.LoggerRegistryConfig;
using Telvonex.RadarTracker.Service.Communication.SignalR;

namespace Telvonex.RadarTracker.Service.Communication
{
    public class ServiceCommunication : IServiceCommunication
    {
        /// <summary>
        /// Latest status per group Guid; each SendStatusInfo replaces the previous entry for that
        /// group.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, StateChangedEventArgs> statusInfos = new ConcurrentDictionary<Guid, StateChangedEventArgs>();
        /// <summary>
        /// Latest tracking snapshot per group Guid, replaced the same way by SendTrackingData.
        /// </summary>
        private readonly ConcurrentDictionary<Guid, TrackingDataEventArgs> trackingData = new ConcurrentDictionary<Guid, TrackingDataEventArgs>();

        public event EventHandler<GroupUpdateEventArgs> OnRefreshGroup;

        public event EventHandler OnRefreshStates;

        public event EventHandler<SetValueHandlerEventArgs> OnSetValue;

        /// <summary>
        /// Locks on the shared list itself, as the server does. Registering twice adds the instance
        /// twice, and each request is then dispatched to it twice.
        /// </summary>
        public void RegisterListener()
        {
            lock (SignalRServer.Listeners)
            {
                SignalRServer.Listeners.Add(this);
            }
        }

        /// <summary>
        /// List.Remove drops only the first occurrence of this instance.
        /// </summary>
        public void UnRegisterListener()
        {
            lock (SignalRServer.Listeners)
            {
                SignalRServer.Listeners.Remove(this);
            }
        }

        public void SendStatusInfo(StateChangedEventArgs stateChangedEventArgs)
        {
            // Only the reference is stored, so later changes to this object's lists show up in the
            // next GET status answer.
            statusInfos[stateChangedEventArgs.ControlGroupId] = stateChangedEventArgs;
        }

        public void SendTrackingData(TrackingDataEventArgs trackingDataEventArgs)
        {
            trackingData[trackingDataEventArgs.ControlGroupId] = trackingDataEventArgs;
        }

        /// <summary>
        ///     Handles a client request (path relative to the service URL); a GET adds one element per group to <paramref name="answer" />.
        ///     Exceptions of the event handlers are passed on.
        /// </summary>
        internal HttpStatusCode Dispatch(string method, string path, string id, string body, XElement answer)
        {
            // The groups update their lists while a client reads them; ToArray copies them without enumerating.
            switch (method + " " + path)
            {
                case "GET status":
                    // Writes one Group element per stored status, holding Device and Property
                    // children; only the property Id is written. Null ids become empty strings
                    // because XAttribute does not accept a null value.
                    answer.Add(statusInfos.Values.Select(s => new XElement("Group",
                        new XAttribute("Id", s.ControlGroupId),
                        new XAttribute("Status", s.ControlGroupStatus),
                        s.DeviceStates.ToArray().Select(d => new XElement("Device", new XAttribute("Id", d.Id ?? ""), new XAttribute("Status", d.Status))),
                        s.PropertyStates.ToArray().Select(p => new XElement("Property", new XAttribute("Id", p.Id ?? ""))))));
                    return HttpStatusCode.OK;
                case "GET tracking":
                    // Null object or camera lists add no children, because XElement ignores null
                    // content. A camera whose PtzState is null gets only its Name and
                    // TrackedObject children.
                    answer.Add(trackingData.Values.Select(t => new XElement("Group",
                        new XAttribute("Id", t.ControlGroupId),
                        t.AnalyticsObjectList?.ToArray().Select(o => new XElement("Object",
                            new XAttribute("Id", o.ObjectId),
                            new XAttribute("Type", o.Type),
                            new XAttribute("X", o.Location.X),
                            new XAttribute("Y", o.Location.Y),
                            new XAttribute("IsGhost", o.IsGhost))),
                        t.PtzCameraList?.ToArray().Select(c => new XElement("Camera",
                            new XAttribute("Name", c.TrackerUnit.Name ?? ""),
                            c.PtzState == null
                                ? null
                                : new[] { new XAttribute("Pan", c.PtzState.Pan), new XAttribute("Tilt", c.PtzState.Tilt), new XAttribute("FieldOfView", c.PtzState.FieldOfView) },
                            c.TrackingObjectsIdList.ToArray().Select(i => new XElement("TrackedObject", new XAttribute("Id", i))))))));
                    return HttpStatusCode.OK;
                case "POST refreshgroup":
                    // The id comes from the query string. A missing id or one that is not a Guid
                    // answers 400 without raising the event.
                    if (!Guid.TryParse(id, out var groupId))
                    {
                        return HttpStatusCode.BadRequest;
                    }

                    OnRefreshGroup?.Invoke(this, new GroupUpdateEventArgs(groupId));
                    // Returns 204 whether or not any handler is attached.
                    return HttpStatusCode.NoContent;
                case "POST refreshstates":
                    OnRefreshStates?.Invoke(this, EventArgs.Empty);
                    return HttpStatusCode.NoContent;
                case "POST setvalue":
                    Target target = null;
                    // An empty or whitespace body sends a null target to the handlers.
                    if (!string.IsNullOrWhiteSpace(body))
                    {
                        try
                        {
                            var element = XElement.Parse(body);
                            // A well-formed body whose root is not named Target is rejected with
                            // 400 and is not logged.
                            if (element.Name != "Target")
                            {
                                return HttpStatusCode.BadRequest;
                            }

                            // Bad XML or a missing Id, X or Y attribute throws here. The catch
                            // below logs it and answers 400.
                            target = new Target((int)element.Attribute("Id"), new PointF((float)element.Attribute("X"), (float)element.Attribute("Y")));
                        }
                        catch (Exception ex)
                        {
                            Log.Warn("Client sent a bad target: " + ex.Message);
                            return HttpStatusCode.BadRequest;
                        }
                    }

                    // The id is passed on unparsed and may be null.
                    OnSetValue?.Invoke(this, new SetValueHandlerEventArgs(id, target));
                    return HttpStatusCode.NoContent;
                default:
                    // Any other method and path pair, including an empty path, answers 404. This
                    // makes the server stop asking further listeners.
                    return HttpStatusCode.NotFound;
            }
        }
    }
}
