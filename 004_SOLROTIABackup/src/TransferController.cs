/*
 * Owns numThreads TransferThread workers, numbered from zero and sharing one DropBoxDelegator, and
 * passes on their corrupt-database events with the worker as sender. Start, CancelAsync and Stop
 * go to every worker in creation order. A numThreads of zero or less leaves the list empty, so
 * these calls do nothing.
 */
using System;
using System.Collections.Generic;
using SOLROTIA.Backup.Thread;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.Common.Threading;

namespace SOLROTIA.Backup
{
    public class TransferController: IEngineWorker
    {
        private readonly DropBoxDelegator dropBoxDelegator;

        private readonly List<TransferThread> Threads = new List<TransferThread>();

        public event EventHandler<CorruptClientDBEventArgs> OnCorruptClientDatabase;

        public TransferController(int numThreads)
        {
            dropBoxDelegator = new DropBoxDelegator();

            for (int i = 0; i < numThreads; i++)
            {
                Threads.Add(new TransferThread(i, dropBoxDelegator));
            }

            // Handlers are attached once every worker is built and before Start, so no worker can
            // raise the event unobserved.
            foreach (var thread in Threads)
            {
                thread.OnCorruptClientDatabase += thread_OnCorruptClientDatabase;
            }
        }

        private void thread_OnCorruptClientDatabase(object sender, CorruptClientDBEventArgs e)
        {
            if(OnCorruptClientDatabase != null)
                OnCorruptClientDatabase(sender, e);
        }

        public void Start()
        {
            foreach (TransferThread thread in Threads)
            {
                thread.Start();
            }
        }

        public void CancelAsync()
        {
            foreach (TransferThread thread in Threads)
            {
                thread.CancelAsync();
            }
        }

        public void Stop()
        {
            foreach (TransferThread thread in Threads)
            {
                thread.Stop();
            }
        }
    }
}
