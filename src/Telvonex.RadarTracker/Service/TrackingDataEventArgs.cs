/*
 * Tracking snapshot of one control group: the analysed objects and the PTZ cameras.
 * ServiceCommunication serves it to clients per ControlGroupId.
 */
using System;
using System.Collections.Generic;
using Telvonex.RadarTracker.ObjectAnalysis;
using Telvonex.RadarTracker.Ptz;

namespace Telvonex.RadarTracker.Service
{
    public class TrackingDataEventArgs : EventArgs
    {
        public TrackingDataEventArgs(Guid controlGroupId)
        {
            ControlGroupId = controlGroupId;
        }

        public Guid ControlGroupId { get; }

        /// <summary>
        /// May be null; GET tracking then writes no Object elements for the group.
        /// </summary>
        public IList<AnalyticsObject> AnalyticsObjectList { get; set; }

        /// <summary>
        /// May be null; GET tracking then writes no Camera elements.
        /// </summary>
        public IList<PtzCamera> PtzCameraList { get; set; }
    }
}
