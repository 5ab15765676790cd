/*
 * Static wrappers around the restore and profile service proxies. Each opens a proxy with this
 * machine's configured storage name and password, makes one call and disposes it.
 * GetRestoreCandidates2 and SetKeyVector throw InvalidOperationException when the proxy reports
 * failure, while the request, state and upload calls return or ignore whatever the proxy gives
 * back. ProbableEventualRebuild is the one piece of local logic: it compares frags already held on
 * local drives against what the remaining machines could still supply.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SOLROTIA.Common;
using SOLROTIA.Common.Computer;
using SOLROTIA.Common.Drive;
using SOLROTIA.Common.Packaging;
using SOLROTIA.Common.Threading;
using SOLROTIA.ControlServer.ProfileService;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.ControlServer.RestoreService;
using SOLROTIA.Database.Frags;
using SOLROTIA.Database.Restore;
using SOLROTIA.Database.Restore.List;
using SOLROTIA.Database.Restore.Record;
using SOLROTIA.Database.Record;
using SOLROTIA.Config;
using SOLROTIA.Logging;
using SOLROTIA.Restore.Notes;
using SOLROTIA.Restore.Status;
namespace SOLROTIA.Restore
{
    internal class RestoreHelper
    {
        /// <summary>
        /// Upper bound of frags one remaining machine is counted as able to supply for a chunk;
        /// ProbableEventualRebuild multiplies it by the machine count.
        /// </summary>
        private static readonly int FRAGS_PER_MACHINE = 5;

        private static List<RestoreCandidate> GetRestoreCandidates2()
        {
            List<RestoreCandidate> rc = null;
            using (var p = new RestoreProxyWrapper(new Credentials(CurrentConfig.Instance.MachineStorageName.ToString(), CurrentConfig.Instance.MachinePassword)))
            {
                rc = p.GetRestoreCandidates2();
                if (!p.Success)
                    throw new InvalidOperationException("Unable to get restore candidates");

            }

            return rc;
        }

        public static ServerRestoreRequest2 GetServerRestoreRequest()
        {
            ServerRestoreRequest2 g;
            using (var p = new RestoreProxyWrapper(new Credentials(CurrentConfig.Instance.MachineStorageName.ToString(), CurrentConfig.Instance.MachinePassword)))
            {
                g = p.GetRestoreRequest();

            }
            return g;
        }

        public static ServerRestoreRequest2 CreateServerRestoreRequest(Guid sourceMachineName)
        {
            ServerRestoreRequest2 g;
            using (var p = new RestoreProxyWrapper(new Credentials(CurrentConfig.Instance.MachineStorageName.ToString(), CurrentConfig.Instance.MachinePassword)))
            {
                 g = p.CreateRestoreRequest(sourceMachineName);
                
            }
            return g;
        }

       
        /// <summary>
        /// Returns true as soon as one file has every chunk still reachable. An empty list returns
        /// false, and a file whose SplitCount is 0 passes at once because its chunk loop never
        /// runs. Example: with SourceCount 10, two remaining machines add up to 10 frags, so even a
        /// chunk with no local frags passes (0 + 10 is not below 10), while with one machine a
        /// chunk needs at least 5 held frags.
        /// </summary>
        public static bool ProbableEventualRebuild(int remainingMachines, List<RestoreFiles> files)
        {
            foreach (var f in files)
            {
                var getter = new FragGetter(f.StorageName);
                // getter.Frags is read only after this drive loop over the local drives returns.
                LocalMachine.LifeboatDriveLoop(getter, RestoreEngine.EngineCanceller);
                var heldFrags = getter.Frags;
                    
                bool fileCanStillRebuild = true;
                int chunkCounter;
                for (chunkCounter = 0; chunkCounter < f.SplitCount; chunkCounter++)
                {
                    //Get the number of frags we have for this chunk
                    int chunkCount = heldFrags.Where(frag => IsMatchingChunk(chunkCounter, frag)).Count();

                    //If you add all the ones we have and all the ones we could have and it's still not enough
                    if (chunkCount + (remainingMachines * FRAGS_PER_MACHINE) < f.SourceCount)
                    {
                        fileCanStillRebuild = false;
                        break;
                    }
                }

                if (fileCanStillRebuild == true)
                {
                    return true;
                }

            }
            return false;
        }

        /// <summary>
        /// Treats the text between the first and second dot as the chunk index, so a name like
        /// x.3.y matches chunk 3. A name without a dot never matches, and a non-numeric second part
        /// makes Convert.ToInt32 throw FormatException.
        /// </summary>
        private static bool IsMatchingChunk(int i, string frag)
        {
            var parts = frag.Split('.');
            return parts.Length > 1 && Convert.ToInt32(parts[1]) == i;
        }

        public static Dictionary<Guid, string> GetRestoreCandidate2Dictionary()
        {
                var results = new Dictionary<Guid, string>();
            
                var restoreCandidates = GetRestoreCandidates2();
                foreach (var rc in restoreCandidates)
                {
                    // Dictionary.Add throws ArgumentException if two candidates share a storage
                    // name, and new Guid throws FormatException if StorageName is not GUID text.
                    results.Add(new Guid(rc.StorageName), rc.MachineName);
                }

                return results;

        }

        /// <summary>
        /// Makes the same proxy call as UpdateRestoreState, passing the ID and state through
        /// unchanged.
        /// </summary>
        public static void EndRestore(int restoreRequestID, int restoreRequestState)
        {
            using (var p = new RestoreProxyWrapper(new Credentials(CurrentConfig.Instance.MachineStorageName.ToString(), CurrentConfig.Instance.MachinePassword)))
            {
                p.UpdateRestoreRequest(restoreRequestID, restoreRequestState);
            }
        }

        public static void UpdateRestoreState(int restoreRequestID, int restoreRequestState)
        {
            using (var p = new RestoreProxyWrapper(new Credentials(CurrentConfig.Instance.MachineStorageName.ToString(), CurrentConfig.Instance.MachinePassword)))
            {
                p.UpdateRestoreRequest(restoreRequestID, restoreRequestState);
            }
        }

        /// <summary>
        /// Uses the credentials passed in, not the configured ones, and stores the returned byte
        /// arrays in RestoreNotes' EncryptData. On failure it throws before RestoreNotes is
        /// touched.
        /// </summary>
        public static void SetKeyVector(Guid machineToBeRestored, Credentials creds)
        {
            byte[][] response = null;
            using (var p = new ProfileProxyWrapper(creds))
            {
                response = p.UpdateName(machineToBeRestored.ToString());
                if (!p.Success)
                    throw new InvalidOperationException("Unable to update name");
            }
            RestoreNotes.Instance.EncryptData = response;
        }

        public static void UploadRestoreDB(int restoreRequestID)
        {
            var bytes = RestoreDatabase.GetRestoreDBAsBytes();
            // When the restore database yields null bytes, no proxy is opened and nothing is
            // uploaded.
            if (bytes != null)
            {
                using (var p = new RestoreProxyWrapper(new Credentials(CurrentConfig.Instance.MachineStorageName.ToString(), CurrentConfig.Instance.MachinePassword)))
                {
                    p.SubmitRestoreDB(bytes, restoreRequestID);
                }
            }
        }

        public static void RemoveUnneededStorageTargets(OperationCanceller canceller)
        {
            StoragePeersList.DeleteUneededStoragePeers(SourcedFragsHelper.SelectStorageTargetsByStorageNames(RestoreFilesList.GetFilesNeededForRestore(), canceller));
        }
    }

    
}
