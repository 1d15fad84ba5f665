/*
 * Helpers that renew, cancel or release a CancellationTokenSource held in a caller's field, and
 * are no-ops on null.
 */
using System.Threading;

namespace Telvonex.RadarTracker.Util
{
    public static class CancellationTokenHandler
    {
        public static void RenewCancellationTokenSource(ref CancellationTokenSource cts)
        {
            // The old source is disposed before replacement, so tokens taken from it should no
            // longer be in use.
            cts?.Dispose();
            cts = new CancellationTokenSource();
        }

        public static void CancelRequest(ref CancellationTokenSource cts)
        {
            // Cancels without disposing or replacing; RenewCancellationTokenSource is needed
            // before new work.
            cts?.Cancel();
        }

        public static void DisposeCancellationTokenSource(ref CancellationTokenSource cts)
        {
            cts?.Dispose();
            // Nulling the field makes later calls on it no-ops.
            cts = null;
        }
    }
}
