/*
 * Event data reporting a PTZ camera entering or leaving an error state. A separate flag marks
 * whether the error is an authentication error.
 */
using System;
using Telvonex.RadarTracker.Ptz;

namespace Telvonex.RadarTracker.Service
{
    public class ErrorStateChangedEventArgs : EventArgs
    {
        public ErrorStateChangedEventArgs(PtzCamera ptzCamera, bool isInErrorState, bool isAuthenticationError)
        {
            PtzCamera = ptzCamera;
            IsInErrorState = isInErrorState;
            IsAuthenticationError = isAuthenticationError;
        }

        public PtzCamera PtzCamera { get; }

        public bool IsInErrorState { get; }

        public bool IsAuthenticationError { get; }
    }
}
