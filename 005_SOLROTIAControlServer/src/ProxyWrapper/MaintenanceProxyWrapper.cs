using System;
using System.Collections.Generic;
using System.ServiceModel;
using SOLROTIA.Common;
using SOLROTIA.ControlServer.Bindings;
using SOLROTIA.ControlServer.MaintenanceService;
using MaintenanceProxy = SOLROTIA.ControlServer.MaintenanceService.MaintenanceClient;
using IMaintenanceProxy = SOLROTIA.ControlServer.MaintenanceService.IMaintenance;

namespace SOLROTIA.ControlServer.ProxyWrapper {
    public class MaintenanceProxyWrapper : ProxyWrapper<MaintenanceProxy, IMaintenanceProxy> {
        public MaintenanceProxyWrapper(Credentials creds)
            : base(GetMaintenanceClient(), creds) {
        }

        /// <summary>
        /// Gets a WCF service reference proxy object to call services
        /// </summary>
        /// <returns>
        /// A reference to the WCF service proxy object
        /// </returns>
        private static MaintenanceProxy GetMaintenanceClient() {
            // Each wrapper gets a new client using the maintenance binding and the fixed
            // maintenance address.
            return new MaintenanceProxy(new MaintenanceBinding(), new EndpointAddress(ProxyHelper.MaintenanceAddress));
        }

        /// <summary>
        /// Sends a data summary of the current storage state to the control server
        /// </summary>
        public void SetStorageState2(StorageState storageState) {
            ExecuteServiceCall(() => {
                MyProxy.SetStorageState2(storageState);
            });
        }

        /// <summary>
        /// Asks the control server for a list of pieces that are no longer needed on this machine
        /// and can be removed to free up space.
        /// </summary>
        public FragCleaningInstruction[] GetFragCleaningInstructions() {
            // Stays null unless the service call assigns it, so callers must handle a null result.
            FragCleaningInstruction[] cleaningInstructions = null;
            ExecuteServiceCall(() => {
                cleaningInstructions = MyProxy.GetFragCleaningInstructions();
            });
            return cleaningInstructions;
        }

        /// <summary>
        /// Sends a list of guids for source files that are marked to be deleted
        /// </summary>
        /// <param name="sourceFileList">List of guids for source files that are marked to be deleted</param>
        public void DeleteSourceFiles(Guid[] sourceFileList) {
            ExecuteServiceCall(() => {
                // The array is passed to the service as given, including null or empty.
                MyProxy.DeleteSourceFiles(sourceFileList);
            });
        }

        /// <summary>
        /// Sends a list of guids that represent storage machines not in the 
        /// control server profile for the account
        /// </summary>
        /// <param name="newStorageMachines">List of guids that represent storage machines not in the control server profile for the account</param>
        public void AddStorageMachines(Guid[] newStorageMachines) {
            ExecuteServiceCall(() => {
                // The array is passed to the service as given, including null or empty.
                MyProxy.AddStorageMachines(newStorageMachines);
            });
        }

        /// <summary>
        /// Sends a list of guids that represent source machines not in the 
        /// control server profile for the account
        /// </summary>
        /// <param name="newSourceMachines">List of guids that represent source machines not in the control server profile for the account</param>
        public void AddSourceMachines(Guid[] newSourceMachines) {
            ExecuteServiceCall(() => {
                // The array is passed to the service as given, including null or empty.
                MyProxy.AddSourceMachines(newSourceMachines);
            });
        }

        /// <summary>
        /// Gets a list of all current storage targets (local or remote), who are
        /// known to have been online their last check in
        /// </summary>
        /// <returns>List of all current storage targets that are known to have been online their last check in</returns>
        public Guid[] GetAllCurrentStorageTargetsOnline() {
            // Stays null unless the service call assigns it.
            Guid[] temp = null;
            ExecuteServiceCall(() => {
                temp = MyProxy.GetAllCurrentStorageTargetsOnline();
            });
            return temp;
        }

        /// <summary>
        /// Sends a list of all storage machines found on the local client.  Returns a list of 
        /// storage machines that are not in the control server database and should be added.
        /// </summary>
        /// <param name="storageMachines">List of old storage machines to reconcile.  </param>
        /// <returns>New list of machines found locally. </returns>
        public List<Guid> ReconcileStorageMachines(List<Guid> storageMachines) {
            // Starts empty, so an unassigned result is an empty list; the input list is sent as an
            // array copy, and AddRange throws on a null reply.
            List<Guid> temp = new List<Guid>();
            ExecuteServiceCall(() => {
                temp.AddRange(MyProxy.ReconcileStorageMachines2(storageMachines.ToArray()));
            });
            return temp;
        }

        /// <summary>
        /// Sends a list of source machines found on the local client. Doesn't update client side db
        /// </summary>
        /// <param name="sourceMachines">List of source machines found on the local client</param>
        /// <returns>
        /// Lists of deleted source machines that need to be removed, list of added
        /// source machines that should be added, and the checksum of valid source machine guids
        /// </returns>
        public ReconcileSourceMachinesData ReconcileSourceMachines(Guid[] sourceMachines) {
            // Stays null unless the service call assigns it, so callers must check before reading
            // the lists or checksum.
            ReconcileSourceMachinesData temp = null;
            ExecuteServiceCall(() => {
                temp = MyProxy.ReconcileSourceMachines2(sourceMachines);
            });
            return temp;
        }

        /// <summary>
        /// Gets the source file checksum from the service
        /// </summary>
        /// <returns>source file checksum.  -1 indicates error.</returns>
        public long GetSourceFileCheckSum() {
            // -1 is kept when the service call never assigns a value, and callers read it as an
            // error.
            long temp = -1;
            ExecuteServiceCall(() => {
                temp = MyProxy.GetSourceFilesCheckSum();
            });
            return temp;
        }

        /// <summary>
        /// Gets a list of a subset of guids of source files known to the server.  Contains an 
        /// array of source file guids.  If fewer that X number of guids are passed, all guids 
        /// are returned.  If more than X guids are passed, only the first X + Y are returned.  
        /// Will return `null` when done.  
        /// </summary>
        /// <param name="startingGuid">First guid to return (not necessarily the first and rest) - thus, Empty is valid for first array</param>
        public Guid[] GetSourceFileGuids(Guid startingGuid) {
            // Pass Guid.Empty for the first page; a null reply means there are no more guids, and
            // it is also what is returned when the call never assigns.
            Guid[] temp = null;
            ExecuteServiceCall(() => {
                temp = MyProxy.GetSourceFileGuidList(startingGuid);
            });
            return temp;
        }

        public IEnumerable<ServerSourceFile2> GetAllSourceFiles(Guid startingGuid) {
            // Returns the service sequence unchanged, or null when the call never assigns it.
            IEnumerable<ServerSourceFile2> temp = null;
            ExecuteServiceCall(() => {
                temp = MyProxy.GetAllSourceFiles(startingGuid);
            });
            return temp;
        }
    }
}
