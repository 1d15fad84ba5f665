/*
 * Carries the Guid of the group a client asked to refresh.
 */
using System;

namespace Telvonex.RadarTracker.Service.Communication
{
    public class GroupUpdateEventArgs : EventArgs
    {
        public GroupUpdateEventArgs(Guid id)
        {
            Id = id;
        }

        public Guid Id { get; }
    }
}
