/*
 * Runs work off the current thread while carrying over the caller's WCF OperationContext, so
 * callbacks still see the request's context. One overload queues to the thread pool with a state
 * object, and the other starts a new dedicated thread.
 */
using System;
using System.ServiceModel;
using System.Threading;

namespace SmartPreviewAppWeb.Utilities
{
    public class ThreadUtils
    {
        public static void Run(Action<object> callBack, object state)
        {
            var ctx = OperationContext.Current;
            ThreadPool.QueueUserWorkItem(o =>
            {
                using (new OperationContextScope(ctx))
                {
                    callBack(o);
                }
            }, state);
        }

        public static void Run(Action callBack)
        {
            var ctx = OperationContext.Current;
            var thread = new Thread(() =>
            {
                using (new OperationContextScope(ctx))
                {
                    callBack();
                }
            });
            thread.Start();
        }
    }
}
