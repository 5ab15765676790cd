/*
 * Brings the control server's list of this machine's source files back in line with the local
 * database. The checksums from both sides are compared first. Only when they differ does it page
 * through the server's source-file GUIDs, ask the local list which of each page must stay, and
 * collect the rest. The collected GUIDs are then deleted from the server in batches of 2000. It
 * only removes extra files from the server and never adds any.
 */
using System;
using System.Collections.Generic;
using SOLROTIA.Common;
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.Database;
using SOLROTIA.Database.Backup.List;
using SOLROTIA.Logging;

namespace SOLROTIA.Maintenance
{
    public class ServerSourceFileReconciler
    {
        private const int DeleteGuidBatchSize = 2000;

        /// <summary>
        /// Returns whatever the server call yields. ReconcileSourceFiles treats a negative value as
        /// failure.
        /// </summary>
        public Int64 GetServerCheckSum()
        {
            Int64 checksum = -1;

            using (var client = new MaintenanceProxyWrapper(new Credentials(CurrentConfig.Instance.MachineStorageName.ToString(), CurrentConfig.Instance.MachinePassword)))
            {
                checksum = client.GetSourceFileCheckSum();
            }

            return checksum;
        }

        public Guid[] GetSourceFileGuids(Guid startingPoint)
        {
            Guid[] filesOnServer = null;

            using (var client = new MaintenanceProxyWrapper(new Credentials(CurrentConfig.Instance.MachineStorageName.ToString(), CurrentConfig.Instance.MachinePassword)))
            {
                filesOnServer = client.GetSourceFileGuids(startingPoint);
            }

            return filesOnServer;
        }

        /// <summary>
        /// Adds sourceFileGuid when guid is Guid.Empty. That is the value Array.Find returns when
        /// the file is not in the must-stay list.
        /// </summary>
        public void AddToList(Guid guid, List<Guid> guidsToDelete, Guid sourceFileGuid) 
        { 
            if (guid == Guid.Empty) 
            { 
                guidsToDelete.Add(sourceFileGuid); 
            } 
        }

        /// <summary>
        /// Example: 4500 GUIDs go out as ranges 0–1999, 2000–3999 and 4000–4499, each over a new
        /// proxy. Null or empty input returns true with no call. An exception returns false, but
        /// batches already sent stay deleted.
        /// </summary>
        public bool DeleteFromServer(List<Guid> guidsToDelete)
        {
            if (guidsToDelete == null || guidsToDelete.Count == 0) { return true; }

            try
            {
                LANVADEXLogger.Warn(LogKey.MaintenanceError, string.Format("Deleting {0} extra source files from server", guidsToDelete.Count));
                for (int i = 0; i < guidsToDelete.Count; i+= DeleteGuidBatchSize)
                {
                    var batchToDelete = guidsToDelete.GetRange(i, guidsToDelete.Count - i > DeleteGuidBatchSize ? DeleteGuidBatchSize : guidsToDelete.Count - i);
                    using (var client = new MaintenanceProxyWrapper(new Credentials(CurrentConfig.Instance.MachineStorageName.ToString(), CurrentConfig.Instance.MachinePassword)))
                    {
                        client.DeleteSourceFiles(batchToDelete.ToArray());
                    }
                }
                
                return true;
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.MaintenanceError, "Error deleting extra source files from server", ex);
                return false;
            }
        }

        public bool ReconcileSourceFiles(OperationCanceller canceller)
        {
            var localCheckSum = ClientSourceFilesList.GetCheckSum(canceller);
            var serverCheckSum = GetServerCheckSum();

            // A negative server checksum counts as failure, and neither comparison nor deletion
            // happens.
            if (serverCheckSum < 0)
            {
                return false;
            }

            if (localCheckSum != serverCheckSum)
            {
                // new Guid() is Guid.Empty, so the first page is requested from the start of the
                // server's list.
                var lastGuidChecked = new Guid();
                Guid[] filesOnServer = null;

                var guidsToDelete = new List<Guid>();

                // One proxy serves every page request.
                using (var client = new MaintenanceProxyWrapper(new Credentials(CurrentConfig.Instance.MachineStorageName.ToString(), CurrentConfig.Instance.MachinePassword)))
                {
                    while (true)
                    {
                        LANVADEXLogger.Debug(LogKey.MaintenanceError, "Getting source file Guids.  Start GUID: " + lastGuidChecked);

                        filesOnServer = client.GetSourceFileGuids(lastGuidChecked);

                        // A failed page returns false before any deletion, discarding the GUIDs
                        // gathered so far.
                        if (!client.Success)
                        {
                            return false;
                        }
                        else if (filesOnServer == null || filesOnServer.Length == 0)
                        {
                            break;
                        }
                        else
                        {
                            var mustBeOnServer = ClientSourceFilesList.GetGuidsThatShouldBeOnServer(filesOnServer, canceller);
                            // collect guids that are on the server but should not be
                            foreach (Guid sourceFileGuid in filesOnServer)
                            {
                                // A linear search per GUID, so each page costs its length times
                                // the length of mustBeOnServer.
                                AddToList(Array.Find(mustBeOnServer, delegate(Guid g) { return g == sourceFileGuid; }), guidsToDelete, sourceFileGuid);
                            }

                            EngineState.WorkWait(389, canceller);

                            // The next request starts from the last GUID of this page. A null or
                            // empty page ends the loop.
                            lastGuidChecked = filesOnServer[filesOnServer.Length - 1];
                        }
                    }
                }

                return DeleteFromServer(guidsToDelete);
            }
            else
            {
                return true;
            }
        }
    }
}
