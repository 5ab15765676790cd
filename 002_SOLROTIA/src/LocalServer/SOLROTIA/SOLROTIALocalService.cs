/*
 * Serves the operations behind its named-pipe address as one shared instance that answers on any
 * address. Each operation forwards its arguments to a matching delegate field assigned by the
 * hosting code and returns that delegate's result. Where the delegate is unset it throws a
 * FaultException, which WCF reports back to the calling process as a fault. The class does no work
 * of its own, so behaviour and input checks come from the delegates supplied.
 */
namespace SOLROTIA.LocalServer.SOLROTIA
{
    using System;
    using System.Collections.Generic;
    using System.ServiceModel;
    using Common.DataTypes;
    using FileExplorerDataModel = global::SOLROTIA.Common.DataTypes.FileExplorerDataModel;

    /// <summary>
    /// Implements the IDPSLocalService interface
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, AddressFilterMode = AddressFilterMode.Any)]
    internal class SOLROTIALocalService : IDPSLocalService
    {
        public const string BaseAddress = "net.pipe://localhost/SOLROTIALocalService";

        /// <summary>
        /// Public delegate fields set by the host; a null field makes its operation fail rather
        /// than return a default value.
        /// </summary>
        public Func<SimpleBackupStats> GetBackupStatusHandler;
        public Func<IEnumerable<string>, List<FileExplorerDataModel.FileData>> GetProtectedStatesHandler;
        public Action<int, int> SetBandwidthLimitsHandler;
        public Action<bool> SignalScannerHandler;
        /// <summary>
        /// The four count handlers receive vsn and folderPath unchanged and their int result is
        /// returned as is.
        /// </summary>
        public Func<string, string, int> GetUnprotectedFileCountHandler;
        public Func<string, string, int> GetProtectedFileCountHandler;
        public Func<string, string, int> GetUnprotectableFileCountHandler;
        public Func<string, string, int> GetTotalFileCountHandler;

        public SimpleBackupStats GetBackupStatus()
        {
            if (this.GetBackupStatusHandler != null)
                return this.GetBackupStatusHandler();

            throw new FaultException("No GetBackupStatusHandler.");
        }

        /// <summary>
        /// The bool is passed through as pause; what pausing means is left to SignalScannerHandler.
        /// </summary>
        public void SignalScanner(bool pause)
        {
            if (this.SignalScannerHandler != null)
                this.SignalScannerHandler(pause);
            else
                throw new FaultException("No SignalScannerHandler.");
        }

        public int GetUnprotectedFileCount(string vsn, string folderPath)
        {
            if (this.GetUnprotectedFileCountHandler != null)
                return this.GetUnprotectedFileCountHandler(vsn, folderPath);

            throw new FaultException("No GetUnprotectedFileCountHandler.");
        }

        public int GetProtectedFileCount(string vsn, string folderPath)
        {
            if (this.GetProtectedFileCountHandler != null)
                return this.GetProtectedFileCountHandler(vsn, folderPath);

            throw new FaultException("No GetProtectedFileCountHandler.");
        }

        public int GetUnprotectableFileCount(string vsn, string folderPath)
        {
            if (this.GetUnprotectableFileCountHandler != null)
                return this.GetUnprotectableFileCountHandler(vsn, folderPath);

            throw new FaultException("No GetUnprotectableFileCountHandler.");
        }

        public int GetTotalFileCount(string vsn, string folderPath)
        {
            if (this.GetTotalFileCountHandler != null)
                return this.GetTotalFileCountHandler(vsn, folderPath);

            throw new FaultException("No GetTotalFileCountHandler.");
        }

        /// <summary>
        /// The path sequence goes to the handler as received, so a null or empty sequence is the
        /// handler's to deal with.
        /// </summary>
        public List<FileExplorerDataModel.FileData> GetProtectedStates(IEnumerable<string> fullPaths)
        {
            if (this.GetProtectedStatesHandler != null)
                return this.GetProtectedStatesHandler(fullPaths);   

            throw new FaultException("No GetProtectedStatesHandler.");
        }

        /// <summary>
        /// Both limits are forwarded unchanged, with no range check here.
        /// </summary>
        public void SetBandwidthLimits(int uploadKbps, int downloadKbps)
        {
            if (this.SetBandwidthLimitsHandler != null)
                this.SetBandwidthLimitsHandler(uploadKbps, downloadKbps);
            else
                throw new FaultException("No SetBandwidthLimitsHandler.");
        }
    }
}
