/*
 * Runs a delegate synchronously on a newly created MTA thread and returns its result, so COM calls
 * that need a multithreaded apartment can be made from any caller. Each call builds a context
 * object, starts a thread with it and joins that thread. Any exception the delegate threw is
 * rethrown on the calling thread.
 */
using System.Threading;

namespace Telvonex.RadarService.Communication
{
    public static class MtaThreadExecutor
    {
        #region Public members

        public static void Execute(MtaThreadAction action, int timeout)
        {
            // An int second argument binds to this overload rather than the object one, so the
            // argument is null, the result is discarded and the wait is bounded.
            Execute(action, null, timeout);
        }

        public static object Execute(MtaThreadAction action, object argument)
        {
            return Execute(action, argument, -1);
        }

        #endregion
        //*****************************************************************************
        #region Private members

        private static object Execute(MtaThreadAction action, object argument, int timeout)
        {
            var context = new MtaThreadActionContext { Action = action, Argument = argument };
            var thread = new Thread(DoWork);
        
            thread.SetApartmentState(ApartmentState.MTA);
            thread.Start(context);
            // With a timeout, Join returning false throws TimeoutException while the thread keeps
            // running. The value -1 from the object overload waits without a limit.
            if (timeout >= 0)
            {
                if (!thread.Join(timeout))
                {
                    throw new System.TimeoutException();
                }
            }
            else
            {
                thread.Join();
            }
            if (context.Exception != null)
            {
                throw context.Exception;
            }
            return context.Result;
        }

        private static void DoWork(object param)
        {
            var context = (MtaThreadActionContext)param;
            try
            {
                context.Result = context.Action(context.Argument);
            }
            catch (System.Exception ex)
            {
                context.Exception = ex;
            }
        }

        #endregion
    }
}
