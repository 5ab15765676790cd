/*
 * Serves one restore request on its own below-normal-priority thread. It counts the requested
 * frags stored here for the source machine, then tries up to five times to connect to the
 * destination and send, in order: the count, any incoming packages found for the source, the
 * stored frags in packages of about 1 MiB, and a completion message. The request record is deleted
 * when processing ends, whether it succeeded, failed or threw.
 */
using System;
using System.ComponentModel;
using System.Threading;
using SOLROTIA.Common;
using SOLROTIA.Common.Packaging;
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.Database.Record;
using SOLROTIA.IO;
using SOLROTIA.Logging;
using SOLROTIA.P2P;
using SOLROTIA.P2P.Message.Contents;
using SOLROTIA.Shared.FragData;
using SOLROTIA.Storage.List;

namespace SOLROTIA.Listener.RestoreRequest
{
    // doesn't hold any locks so could have multiple threads of this running at a time...
    internal class RestoreRequestProcessor2:WorkerThread2 
    
    
    {
        /// <summary>
        /// Used both as the number of whole-send attempts in ProcessRequest and as the retry limit
        /// for one package in SendPackage.
        /// </summary>
        const short SendRetries = 5;
        public readonly RestoreRequestRecord RestoreRequest;
        /// <summary>
        /// Set once the count message is delivered, so later attempts on new connections skip it
        /// and resend only the packages and frags.
        /// </summary>
        bool fragCountSent;
        /// <summary>
        /// Running byte total of frag data in the package being built; it is reset to zero after
        /// each package is sent.
        /// </summary>
        int CurrentPackageSize;

        public RestoreRequestProcessor2( RestoreRequestRecord restoreRequest, OperationCanceller oc ):base("Frag based restore processor",ThreadPriority.BelowNormal, oc)
        {
            RestoreRequest = restoreRequest;
        }

        /// <summary>
        /// ProcessRequest catches its own errors, so this catch logs only what escapes it, such as
        /// a failure in the record delete.
        /// </summary>
        protected override void DoThreadWork(DoWorkEventArgs args)
        {
            try
            {
                ProcessRequest();
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error( LogKey.RestoreProcessorError, "RestoreRequestProcessor2 error.", ex, true);
            }
        }

        private void ProcessRequest()
        {
            bool sent = false;
            try
            {



                // The frag count is computed once and reused by every attempt.
                var message = GetStoredFragsMessage(RestoreRequest);
                // Each attempt opens a fresh connection in SendTheFrags; a pending cancellation
                // stops further attempts, and if none succeeds a warning is logged.
                for (int i = 0; i < SendRetries; i++)
                {
                    if (IsCancellationPending) break;
                    if (SendTheFrags(message))
                    {
                        sent = true;
                        break;
                    }
                }
                if (!sent)
                {
                    LANVADEXLogger.Warn( LogKey.RestoreProcessorError, "Tried 5 times to service a restore and failed.");

                }

            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error( LogKey.Restore, "Error in processrequest.", ex, true);
            }
            finally
            {
                // Deleting in finally means a failed or cancelled request is not picked up again
                // from this record.
                RestoreRequest.Delete();
            }
        }

        /// <summary>
        /// This function does double duty for both restores and transfers
        /// </summary>
        /// <returns>true for success, false for more retry attempts</returns>
        private bool SendTheFrags(P2P.Message.Contents.StoredFragsContents storedFragsMessage)
        {
            EngineState.WorkWait(10000, Canceller);
            LANVADEXLogger.Debug(LogKey.RestoreTraffic, "Opening restore connection to " + RestoreRequest.DestinationMachineName);
            // Relay is forced only when the request asks for it; otherwise both direct and relayed
            // connections are allowed.
            using (
                var conn = new P2P.P2PConnection(RestoreRequest.DestinationMachineName, true,
                    RestoreRequest.ForceRelay ? RelayMode.ForceRelay : RelayMode.Allowed, Canceller, new[] { P2P.P2PMessageType.StoredFrags, P2P.P2PMessageType.RestoreTransfer, P2P.P2PMessageType.RestoreTransferComplete } ))
            {
                if (!conn.IsConnected)
                {
                    if (    //these items are normal...destination isn't avilable...probably local network problem
                        conn.ConnectionResult != P2PConnectionResult.DirectConnectFail &&
                        conn.ConnectionResult != P2PConnectionResult.RelayInvalidLicense &&
                        conn.ConnectionResult != P2PConnectionResult.ConnectionCancelled &&
                        conn.ConnectionResult != P2PConnectionResult.RelayReceiverNotFound)
                    {
                        LANVADEXLogger.Warn( LogKey.Restore, string.Format("Unable to open connection to restoring peer: {0} Connection Result: {1} ", RestoreRequest.DestinationMachineName, conn.ConnectionResult));
                    }
                    // Any failure to connect counts as a failed attempt, whether or not it was
                    // logged.
                    return false;
                }
                if (IsCancellationPending) return false;
                LANVADEXLogger.Debug(LogKey.RestoreTraffic, "Sending storagefrags message to " + RestoreRequest.DestinationMachineName);

                if (!fragCountSent)
                {
                    if (conn.SendMessage(storedFragsMessage))
                        fragCountSent = true;
                    else
                        return false;
                }

                // Each step returns false on its first failed send, so ProcessRequest can retry on
                // a new connection.
                if (!SendIncomingPackages(conn)) return false;

                // With a count of zero the stored-frag pass is skipped, but the completion message
                // is still sent.
                if (storedFragsMessage.Count > 0)
                {
                    if (!SendStoredFrags(conn))
                        return false;
                }
                if (!conn.SendMessage(new RestoreTransferCompleteContents(CurrentConfig.Instance.MachineStorageName))) return false;
            }

            return true;
        }

        private bool SendIncomingPackages(P2P.P2PConnection conn)
        {
            // Packages for the source machine are found by running the finder through the local
            // machine's LifeboatDriveLoop. They are sent unchanged, stopping at the first failure.
            var ffp = new FindIncomingPackages(RestoreRequest.SourceMachineName);
            Common.Computer.LocalMachine.LifeboatDriveLoop(ffp, Canceller);
            foreach (var package in ffp.FoundPackages)
            {
                if (!SendPackage(conn, package))
                    return false;
            }
            return true;
        }

        private bool SendStoredFrags(P2P.P2PConnection conn)
        {
            var packageToSend = new PackageVPO();

            var fragCount = 0;
            var fragRetriever = new StoredFragRetriever(RestoreRequest.SourceMachineName, CurrentConfig.Instance.MachineStorageName, Canceller);
            // Each frag is hashed with SHA-512, using a delegate that always returns false, and
            // packed with its file, chunk and frag IDs.
            foreach (var frag in fragRetriever.GetValidatedFrags(RestoreRequest.ChunksHashSet))
            {
                if (IsCancellationPending)
                    return false;
                // fragCount is post-incremented, so the pause comes before the 1st, 31st, 61st
                // frag and so on.
                if (fragCount++ % 30 == 0)//limit disk usage for a long restore
                    EngineState.PerfWait( 145 , "SendStoredFrags", Canceller);
                var hashString = Operations.BaseOperations.BaseHasher.HashBytes(frag.Data, HashType.SHA512, () => false);
                packageToSend.FragList.Add( new HashedFrag( frag.Description.SourceFileGUID, frag.Description.ChunkID, frag.Description.FragID, frag.Data, hashString ) );
                CurrentPackageSize += frag.Data.Length;

                // A package is sent once it exceeds 1048576 bytes, not when it reaches that size.
                // For example, frags of 400000 bytes trigger a send after the third frag (1200000
                // bytes), so a package can overshoot by up to one frag.
                if (CurrentPackageSize > 1048576)
                {
                    if (SendPackage(conn, packageToSend.GetObjectBytes()))
                    {
                        packageToSend.FragList.Clear();
                        CurrentPackageSize = 0;
                        EngineState.PerfWait(645, "SendStoredFrags", Canceller); //limit disk usage for a long restore
                    }
                    else
                        return false;
                }
            }

            // Sends the last partial package; if nothing remains, nothing is sent.
            if (packageToSend.FragList.Count > 0)
            {
                if (SendPackage(conn, packageToSend.GetObjectBytes()))
                {
                    packageToSend.FragList.Clear();
                    CurrentPackageSize = 0;
                }
                else
                    return false;
            }
            return true;
        }

        private bool SendPackage(P2P.P2PConnection conn, byte[] package)
        {
            LANVADEXLogger.Debug(LogKey.RestoreTraffic, "Sending restore package to " + RestoreRequest.DestinationMachineName);
            // The message, and so its Guid, is built once and reused across retries of this
            // package.
            var message = new RestoreTransferContents( package, Guid.NewGuid(), CurrentConfig.Instance.MachineStorageName);
            var retries = 0;
            // retries runs from 0 to 5, so a package gets up to six send attempts, with a 5000
            // wait after each failure while the connection stays open.
            while (retries <= SendRetries)
            {
                if (!conn.SendMessage(message))
                {
                    LANVADEXLogger.Debug(LogKey.RestoreTraffic, "FAILED sending restore package to " + RestoreRequest.DestinationMachineName);
                    retries++;
                    // A failed send closes the connection; the caller opens a new one.
                    if (!conn.IsConnected)
                        break;
                    EngineState.WorkWait( 5000, Canceller );
                }
                else
                {
                    retries = 0;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Only GetJustThese is supported; any other type throws, and ProcessRequest still
        /// deletes the record.
        /// </summary>
        private StoredFragsContents GetStoredFragsMessage(RestoreRequestRecord request)
        {
            // Count of stored frags for the source machine, limited to the request's chunk set; it
            // is sent to the destination as the first message.
            if (request.RequestType == RestoreRequestRecord.RequestTypes.GetJustThese)
                return new P2P.Message.Contents.StoredFragsContents(CurrentConfig.Instance.MachineStorageName,
                    StoredFragCounter.GetCount(request.SourceMachineName, CurrentConfig.Instance.MachineStorageName, request.ChunksHashSet, Canceller));
            else
            {
                LANVADEXLogger.Warn( LogKey.RestoreRequestSupervisorError, "invlaid restore request type.");
                throw new InvalidOperationException();
            }

        }

    }
}
