/*
 * Base for lowest-priority threads that each process one RestoreRequestRecord passed as the work
 * argument; the run is marked cancelled when DoMyWork returns false.
 */
using System.ComponentModel;
using SOLROTIA.Common.Threading;
using SOLROTIA.Database.Record;
using System.Threading;

namespace SOLROTIA.Listener.RestoreRequest
{
    public abstract class RestoreRequestWorker: WorkerThread2
    {

        protected abstract bool DoMyWork(RestoreRequestRecord restoreRequest);

        public RestoreRequestWorker(string threadName, OperationCanceller oc )
            : base(threadName, ThreadPriority.Lowest, oc)
        {
        }

        protected override void DoThreadWork(DoWorkEventArgs e)
        {
            // The record is returned as the result, so completion handlers can tell which request
            // ran.
            e.Result = e.Argument;

            if (!DoMyWork((RestoreRequestRecord) e.Argument))
                e.Cancel = true;
        }
    }
}
