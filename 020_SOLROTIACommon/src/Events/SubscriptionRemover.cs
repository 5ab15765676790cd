using System;
using System.Threading;

namespace SOLROTIA.Common.Events
{
    public static class SubscriptionRemover
    {
        /// <summary>
        /// Drops every handler subscribed to the event, so a torn-down object keeps no subscriber
        /// alive and raises nothing more.
        /// </summary>
        public static void RemoveDelegates<T>(ref EventHandler<T> handler) where T : EventArgs
        {
            Interlocked.Exchange(ref handler, null);
        }
    }
}
