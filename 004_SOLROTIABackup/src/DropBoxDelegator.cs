/*
 * Hands out outgoing drop boxes one at a time under a shared lock to callers that may run on
 * several threads. An enumerator over the outgoing drop box list is kept between calls, so each
 * call resumes the walk where the last one stopped. A box is returned only if it has reached its
 * jacket size or age threshold and its transfer lock can be acquired. When a pass has found at
 * least one box, the list is re-read and walked again; when a full pass finds none, the enumerator
 * is cleared and null is returned. Exceptions are logged and also yield null.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using SOLROTIA.Common;
using SOLROTIA.Common.DropBoxes;
using SOLROTIA.Common.Threading;
using SOLROTIA.IO;
using SOLROTIA.Logging;

namespace SOLROTIA.Backup
{
    public class DropBoxDelegator
    {
        /// <summary>
        /// Serializes every use of the enumerator, the stopwatch and the found flag.
        /// </summary>
        private object syncRoot = new object();

        /// <summary>
        /// Kept across calls; null means the next call must start a new pass.
        /// </summary>
        private IEnumerator<OutgoingDropBox> DropBoxEnumerator = null;

        /// <summary>
        /// Times one full pass over the list; it is logged when a pass that found boxes reaches its
        /// end.
        /// </summary>
        private Stopwatch dropBoxTranversalSW = new Stopwatch();

        /// <summary>
        /// True once the current pass has handed out a box. At the end of the list it decides
        /// whether to restart the walk or give up.
        /// </summary>
        private bool foundOutgoing;

        public OutgoingDropBox GetNextDropBox(OperationCanceller opCanceller)
        {
            try
            {
                lock (syncRoot)
                {
                    // Loops only to restart after a pass that found boxes; a pass with no finds
                    // breaks out.
                    while (!opCanceller.IsCancellationPending)
                    {
                        //get a list of all outgoing drop boxes
                        if (DropBoxEnumerator == null)
                        {
                            dropBoxTranversalSW.Reset();
                            dropBoxTranversalSW.Start();
                            DropBoxEnumerator =
                                (new OutgoingDropBoxList(ErasureCodeCounts.MaxFragsPossible,
                                                         Config.CurrentConfig.Instance.MachineStorageName,
                                                         opCanceller)).GetEnumerator();
                            foundOutgoing = false;
                        }
                        //try to lock each drop box

                        while (DropBoxEnumerator.MoveNext())
                        {
                            if (opCanceller.IsCancellationPending)
                                return null;

                            OutgoingDropBox ret = DropBoxEnumerator.Current;
                            // The && means the transfer lock is tried only for boxes past the
                            // jacket threshold, checked with the 51200 value and an age cutoff of
                            // now minus MaxFragAge. A box whose lock cannot be taken is skipped
                            // for this pass.
                            if (ret.HasReachedSizeOrAgeThreshold("*.Jacket",
                                                                 51200,
                                                                 DateTime.Now.Subtract(SOLROTIA.IO.Globals.MaxFragAge)) &&
                                DropBoxTransferSync.Instance.AcquireLock(DropBoxEnumerator.Current.ID))
                            {
                                foundOutgoing = true;
                                // The enumerator stays on this box, so the next call continues
                                // with the one after it.
                                return DropBoxEnumerator.Current;
                            }
                        }

                        //if we went through the entire list and no outgoing drop boxes found then give up
                        if (!foundOutgoing)
                        {
                            // Cleared so that the next call starts a fresh pass instead of ending
                            // at once on an exhausted enumerator.
                            DropBoxEnumerator = null;
                            break;
                        }


                        // Reaching the end after at least one find logs the pass time and starts a
                        // new pass within this same call.
                        LANVADEXLogger.Debug(LogKey.BackupMonitor,
                                        "Drop box traversal time:" + dropBoxTranversalSW.Elapsed +
                                        " Thread: " + System.Threading.Thread.CurrentThread.Name);
                        dropBoxTranversalSW.Reset();
                        dropBoxTranversalSW.Start();
                        DropBoxEnumerator =
                            (new OutgoingDropBoxList(ErasureCodeCounts.MaxFragsPossible,
                                                     Config.CurrentConfig.Instance.MachineStorageName,
                                                     opCanceller)).GetEnumerator();
                        foundOutgoing = false;

                    }
                    // Reached on cancellation or after a full pass with no eligible box.
                    return null;
                }
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.DropBoxDelegator, "Error getting next drop box.", ex);
                return null;
            }
        }
    }
}
