/*
 * Stores frags from a peer's backup transfer on a local drive. Handle unpacks the package and
 * drops each frag whose SHA-512 hash does not match the hash sent with it. The remaining frags are
 * written through NewStorageHandler. A corrupt storage database in the result starts a rescue and
 * stops there; otherwise a first-time sender is registered as a source machine through the
 * maintenance proxy, and the bytes written are added to the drive's storage size. The target drive
 * is a storage drive when storage is allowed; otherwise it is the freest drive, and storage is
 * recorded as denied.
 */
using System;
using System.Linq;

using SOLROTIA.Config;
using SOLROTIA.Common.Drive;
using SOLROTIA.Logging;
using SOLROTIA.Common.Packaging;
using SOLROTIA.Shared.Exceptions;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.P2P.Message;
using SOLROTIA.P2P.Message.Contents;
using SOLROTIA.Shared.FragData;
using SOLROTIA.Operations;
using SOLROTIA.Common.Threading;
using SOLROTIA.Storage;
using SOLROTIA.Database.Frags;
using SOLROTIA.Storage.Writers;
using SOLROTIA.IO;
using SOLROTIA.Common.Computer;

using SOLROTIA.ControlServer.ProxyWrapper;
using MaintenanceProxy = SOLROTIA.ControlServer.ProxyWrapper.MaintenanceProxyWrapper;

namespace SOLROTIA.Listener.MessageHandlers
{
    public class BackupTransferHandler : CancellableObject, IMessageHandler
    {
        /// <summary>
        /// Created once per handler and reused for every message it handles.
        /// </summary>
        NewStorageHandler newStorageHandler;

        public BackupTransferHandler(OperationCanceller oc)
            : base(oc)
        {
            newStorageHandler = new NewStorageHandler(oc);
        }
        
        /// <summary>
        /// Returns at once when cancellation is pending. A package that fails to unpack with
        /// ArgumentException is logged with the sender and byte length, and the message is dropped;
        /// other exceptions from unpacking leave this method.
        /// </summary>
        public void Handle(P2PMessageContents contents)
        {
            #region Argument Checks and Handler Setup
            if (IsCancellationPending)
                return;

            PackageVPO package = new PackageVPO();

            try
            {
                package.Initialize(((TransferContents)(BackupTransferContents)contents).PackageBytes);;
            }
            catch (ArgumentException e)
            {
                LANVADEXLogger.Error(LogKey.BackupRestoreReceive_OnPackageWrite, "Error handling backup transfer message. Bad package from " + contents.SenderName.ToString() + " length: " + ((TransferContents)(BackupTransferContents)contents).PackageBytes.Length, e);
                return;
            }

            NewStorageResult storeResults = new NewStorageResult();

            // GetBestDrive sits outside any try, so its InvalidOperationException when no drive
            // exists propagates to the queue. After this, frags failing CheckHash are removed, so
            // only verified frags reach storage.
            LifeboatDrive letter = new LifeboatDrive(GetBestDrive());

            package.FragList.RemoveAll((f) => { return !CheckHash(f); });
            #endregion

            #region Store the frags to disk

            // Any storage failure is logged and the message dropped, so no source-machine
            // registration or size update happens for it.
            try
            {
                storeResults = newStorageHandler.Store(letter, contents.SenderName, Config.CurrentConfig.Instance.MachineStorageName,
                    package.FragList.Select((hf) => { return hf.Fragment; }).ToList());
            }
            catch (Exception e)
            {
                LANVADEXLogger.Error(LogKey.BackupRestoreReceive_OnPackageWrite, "Error handling backup transfer message.", e);
                return;
            }
            #endregion

            #region Maintain Source Machines
            //if the database is corrupt
            if (storeResults.IsStorageDatabaseCorrupt)
            {
                //rescue the backup...
                StorageRescuer.Rescue(letter, contents.SenderName, Config.CurrentConfig.Instance.MachineStorageName, Canceller);
                // Returning here also skips the storage-size update below.
                return;
            }
            if (storeResults.IsNewSourcePeer)
            {
                // Credentials are this machine's storage name and password; the proxy is disposed
                // by the using block right after the single call.
                MaintenanceProxy mp = new MaintenanceProxy(new SOLROTIA.Common.Credentials(Config.CurrentConfig.Instance.MachineStorageName.ToString(), Config.CurrentConfig.Instance.MachinePassword));
                using(mp)
                    mp.AddSourceMachines(new Guid[]{contents.SenderName});
            }
            #endregion

            #region Storage Drive Size Maintenance
            // Runs only after a store that did not report a corrupt database.
            letter.StorageSize += storeResults.StorageWrittenBytes;
            #endregion
        }

        static string GetBestDrive()
        {
            string drive = "";
            // A storage drive is used only while storage is allowed; an empty result from either
            // check leads to the fallback below.
            if (StorageDrive.AllowStorage())
                drive = StorageDrive.GetBest();

            //ok, we don't have a storage drive (or we are not allowed to use one)
            if (String.IsNullOrEmpty(drive))
            {
                //deny storage
                drive = MostFreeDrive.GetBest();
                DenyStorage();
            }

            // Also reached when the fallback drive lookup returns nothing.
            if (String.IsNullOrEmpty(drive))//drive == "" -- don't even try
                throw new InvalidOperationException("Can't proceed without a drive");

            return drive;
        }

        /// <summary>
        /// Writes false to the stored state and logs a warning only when StorageStateHelper reports
        /// a change for the current allow-storage value.
        /// </summary>
        static void DenyStorage()
        {
            bool allowStorage = StorageDrive.AllowStorage();

            if (StorageStateHelper.HasStorageStateChanged(allowStorage))
            {
                StorageStateHelper.UpdateStorageState(false);
                LANVADEXLogger.Warn(LogKey.Other_NoMACAddress, "Setting allow storage to false after receiving package.");
            }
        }

        /// <summary>
        /// Hashes the frag data with SHA-512 and compares it with the sent hash. On a mismatch it
        /// hashes once more and accepts the frag if the second result matches. A hashing error or a
        /// second mismatch is logged and the frag rejected; a cancelled hash rejects it without
        /// logging; any other result throws UnknownOpResultException.
        /// </summary>
        static bool CheckHash(HashedFrag hashedFrag)
        {
            bool toReturn = false;

            MemHasher hasher = new MemHasher(hashedFrag.Fragment.Data, SOLROTIA.IO.HashType.SHA512);
            hasher.DoWork();

            switch (hasher.Result)
            {
                case OpResults.Success:
                    if (hasher.Hash == hashedFrag.Hash)
                    {
                        toReturn = true;
                    }
                    else
                    {
                        // A fresh hasher is built for the retry rather than reusing the one that
                        // just finished.
                        hasher = new MemHasher(hashedFrag.Fragment.Data, SOLROTIA.IO.HashType.SHA512);
                        hasher.DoWork();

                        switch (hasher.Result)
                        {
                            case OpResults.Cancel:
                                //continue cancellation
                                break;
                            case OpResults.Success:
                                if (hasher.Hash == hashedFrag.Hash)
                                    toReturn = true;
                                else
                                    LANVADEXLogger.Error(LogKey.BackupRestoreReceive_InvalidPackage,
                                        String.Format("Invalid hash. Skipping frag unpack"),
                                        new InvalidFragHashException(hashedFrag.Fragment.Description.ToString()));
                                break;
                            case OpResults.Error:
                                LANVADEXLogger.Error(LogKey.BackupRestoreReceive_InvalidPackage,
                                     String.Format("Invalid hash. Skipping frag unpack."),
                                     new InvalidFragHashException(hashedFrag.Fragment.Description.ToString()));
                                break;
                            default:
                                throw new UnknownOpResultException();
                        }
                    }
                    break;
                case OpResults.Error:
                    LANVADEXLogger.Error(LogKey.BackupRestoreReceive_InvalidPackage,
                      String.Format("Invalid hash. Skipping frag unpack"),
                      new InvalidFragHashException(hashedFrag.Fragment.Description.ToString()));
                    break;
                default:
                    throw new UnknownOpResultException();
                case OpResults.Cancel:
                    //continue cancellation
                    break;
            }

            return toReturn;
        }
    }
}
