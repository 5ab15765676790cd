using System;
using System.Threading;
using SOLROTIA.Logging;

namespace SOLROTIA.Common.Threading
{
    /// <summary>
    /// Queues work on the thread pool with a catch around it: an exception there would otherwise
    /// end the process.
    /// </summary>
    public static class ThreadPoolWrapper
    {
        public static void QueueWithCatch(Action work)
        {
            ThreadPool.QueueUserWorkItem(state => Run(() => work()));
        }

        public static void QueueWithCatch(WaitCallback work, object state)
        {
            ThreadPool.QueueUserWorkItem(s => Run(() => work(s)), state);
        }

        private static void Run(Action work)
        {
            try
            {
                work();
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.UnexpectedException, "Unhandled error in queued work.", ex, true);
            }
        }
    }
}
