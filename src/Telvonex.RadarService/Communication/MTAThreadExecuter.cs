using System;
using System.Threading;

namespace Telvonex.RadarService.Communication
{
    public delegate object MTAThreadAction(object param);

    // Quote from this site:
    //      http://stackoverflow.com/questions/1388314/how-to-start-a-mta-thread-from-an-sta-thread
    // "MTA objects can be created on STA threads; they just require an MTA COM object
    // loaded for their creation.  Likewise STA objects can be created on MTA threads;
    // they may require proxies to cross apartments, but this is generally invisible to
    // you.  You don't generally need to make apartment decisions based on the creation
    // of objects you intend to use exclusively (i.e. a file system watcher can be in an
    // STA while its event handlers in an MTA or vice versa).  Most COM objects you
    // create are direct apartment-to-apartment, unless you know the objects you use are
    // MTA you don't need to be in a particular apartment (or make an extra thread to
    // handle this)."
    public static class MTAThreadExecuter
    {
        public class MTAThreadActionContext
        {
            public MTAThreadAction Action { get; set; }
            public object Argument { get; set; }
            public object Result { get; set; }
            public Exception Exeption { get; set; }
        }

        public static void Execute(MTAThreadAction action)
        {
            Execute(action, null);
        }

        public static void Execute(MTAThreadAction action, int timeout)
        {
            Execute(action, null, timeout);
        }

        public static object Execute(MTAThreadAction action, object argument)
        {
            return Execute(action, argument, -1);
        }

        /// <summary>
        /// Runs the action on a new MTA thread and blocks until it ends. A negative timeout waits
        /// forever. Otherwise, after timeout milliseconds a TimeoutException is thrown, but the
        /// worker keeps running and its result is dropped.
        /// </summary>
        public static object Execute(MTAThreadAction action, object argument, int timeout)
        {
            MTAThreadActionContext context = new MTAThreadActionContext();

            context.Action = action;
            context.Argument = argument;

            Thread thread = new Thread(DoWork);

            thread.SetApartmentState(ApartmentState.MTA);
            thread.Start(context);

            if (timeout >= 0)
            {
                if (false == thread.Join(timeout))
                {
                    throw new TimeoutException();
                }
            }
            else
            {
                thread.Join();
            }

            // These fields are read only after Join, so what the worker set is seen here. An
            // exception from the action is rethrown on the calling thread.
            if (context.Exeption != null)
            {
                throw context.Exeption;
            }

            return context.Result;
        }

        static void DoWork(object param)
        {
            MTAThreadActionContext context = (MTAThreadActionContext)param;
            try
            {
                // Catching everything keeps an exception from escaping the worker thread, which
                // would end the process.
                context.Result = context.Action(context.Argument);
            }
            catch (Exception ex)
            {
                context.Exeption = ex;
            }
        }
    }
}
