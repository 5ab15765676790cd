/*
 * Starts RestoreRequestProcessor2 threads for incomplete restore requests from the database: at
 * most two at once, and one per destination machine. ServiceRequests reads the incomplete requests
 * and creates processors until the limit is hit, cancellation is pending, or the counts show that
 * every request has a processor. When a processor finishes, it is removed and ServiceRequests runs
 * again to pick up waiting requests. CancelRequest stops and removes a destination's processor
 * without triggering that refill.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLROTIA.Common.Threading;
using SOLROTIA.Database.Record;
using SOLROTIA.Logging;

namespace SOLROTIA.Listener.RestoreRequest
{
    //deals with granting restore requests
    //once you've got 2 request you stop from taking more
    //when the request is complete you take the next option
    internal class RestoreRequestSupervisor:CancellableObject 
    {
        const int MaxConcurrentRequests = 2;

        bool IsRunning;

        /// <summary>
        /// ProcessorSyncRoot guards RequestProcessors; ServiceRequestsSync lets only one
        /// ServiceRequests run at a time.
        /// </summary>
        object ProcessorSyncRoot = new object();
        object ServiceRequestsSync = new object();

        /// <summary>
        /// Keyed by destination machine, so a second request for a destination already being served
        /// waits until the first processor is removed.
        /// </summary>
        Dictionary<Guid, RestoreRequestProcessor2> RequestProcessors = new Dictionary<Guid, RestoreRequestProcessor2>();
        public RestoreRequestSupervisor( OperationCanceller oc ):base(oc)
        {
        }

        //when wc request completion the restore item is deleted, so get another if availible...no need to return them to us.
        public void ServiceRequests()
        {
            LANVADEXLogger.Debug( LogKey.Restore, "Serviceing Requests");
            // we need to be able to process more than one request in parallel...that means saving out to a list...
            
            lock(ServiceRequestsSync)  //only one thread at a time can be calling service requests
            {
                var requests = new List<RestoreRequestRecord>();

                requests.AddRange(Database.Restore.List.RestoreRequestList.GetAllIncomplete());
                // Requests are re-read after each pass because processors delete their records
                // when done. For example, with three requests for different destinations, two
                // processors start, the limit ends the loop, and the third request starts after a
                // processor completes.
                while (requests.Any())
                {
                    LANVADEXLogger.Debug(LogKey.Restore,string.Format( "Found {0} restore requests to process.", requests.Count ));
                    CreateProcessors(requests);
                    lock (ProcessorSyncRoot)
                    {

                        if (IsCancellationPending) break;
                        if (AtProcessorLimit())
                            break;
                        requests.Clear();
                        requests.AddRange(Database.Restore.List.RestoreRequestList.GetAllIncomplete());
                        // Equal counts are taken to mean every incomplete request already has a
                        // processor.
                        if (requests.Count == RequestProcessors.Count)
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Every caller holds ProcessorSyncRoot while calling this.
        /// </summary>
        bool AtProcessorLimit()
        {
            bool result = RequestProcessors.Count >= MaxConcurrentRequests;
            if(result)
            {
                LANVADEXLogger.Info(LogKey.Restore, "Reached our request processor limit!");
            }
            return result;
        }
        
        //just creates processes...checks for duplicates
        void CreateProcessors( List<RestoreRequestRecord> restoreRequests )
        {
            foreach(var request in restoreRequests)
            {
                lock (ProcessorSyncRoot)
                {
                    if (IsCancellationPending)
                        break;
                    if (AtProcessorLimit())
                        break;
                    if (RequestProcessors.ContainsKey(request.DestinationMachineName))
                        continue;
                    var proc = new RestoreRequestProcessor2(request, Canceller);
                    RequestProcessors.Add(request.DestinationMachineName, proc);
                    // Hooked before RunAsync, so the completion event is not missed.
                    proc.WorkCompleted += proc_WorkCompleted;
                    proc.RunAsync();
                }
            }
        }

        void proc_WorkCompleted(object sender, EventArgs e)
        {
            lock (ProcessorSyncRoot)
            {
                LANVADEXLogger.Debug(LogKey.Restore,"Restore processor work completed event.");
                ((RestoreRequestProcessor2) sender).UnhookEvents();
                // The entry is removed under the lock before ServiceRequests runs, freeing a slot
                // for the next request.
                RequestProcessors.Remove(((RestoreRequestProcessor2) sender).RestoreRequest.DestinationMachineName);
            }
            // Called outside ProcessorSyncRoot, because ServiceRequests takes that lock itself.
            ServiceRequests();
        }

        public void CancelRequest(Guid requestingMachine)
        {
            LANVADEXLogger.Debug( LogKey.RestoreProcessorError, "Cancelling restore for " + requestingMachine );
            lock (ProcessorSyncRoot)
            {
                if (RequestProcessors.ContainsKey(requestingMachine))
                {
                    // Events are unhooked first, so the cancelled processor's completion neither
                    // removes an entry nor starts ServiceRequests.
                    RequestProcessors[requestingMachine].UnhookEvents();
                    RequestProcessors[requestingMachine].CancelAsync();
                    RequestProcessors[requestingMachine].InterruptJoinAbort(3000);
                    RequestProcessors.Remove(requestingMachine);
                }
            }
        }
    }
}
