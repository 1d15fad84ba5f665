/*
 * Carries one action's argument, result and caught exception between MtaThreadExecutor's caller
 * and its thread.
 */
using System;

namespace Telvonex.RadarService.Communication
{
    public class MtaThreadActionContext
    {
        public MtaThreadAction Action { get; set; }
        public object Argument { get; set; }
        public object Result { get; set; }
        public Exception Exception { get; set; }
    }
}
