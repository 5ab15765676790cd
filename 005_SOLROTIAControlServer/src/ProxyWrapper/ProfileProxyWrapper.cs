/*
 * Wraps the profile service client so each public method makes one remote call through the
 * inherited ExecuteServiceCall. The client is built once, in the constructor, from ProfileBinding
 * and the profile address that ProxyHelper derives from the current control server host. Methods
 * that return data seed a local with a fallback value, and the lambda overwrites it only if the
 * service call returns.
 */
using System.ServiceModel;
using SOLROTIA.ControlServer.Bindings;
using ProfileProxy = SOLROTIA.ControlServer.ProfileService.ProfileClient;
using IProfileProxy = SOLROTIA.ControlServer.ProfileService.IProfile;
using MachineData5 = SOLROTIA.ControlServer.ProfileService.MachineData5;
using DriveData = SOLROTIA.ControlServer.ProfileService.DriveData2;
using SOLROTIA.Common;
using SOLROTIA.ControlServer.ProfileService;

namespace SOLROTIA.ControlServer.ProxyWrapper {
    public class ProfileProxyWrapper : ProxyWrapper<ProfileProxy, IProfileProxy> {
        public ProfileProxyWrapper(Credentials creds)
            : base(GetProfileClient(), creds) {
        }

        /// <summary>
        /// Gets a WCF service reference proxy object to call services
        /// </summary>
        /// <returns>
        /// A reference to the WCF service proxy object
        /// </returns>
        private static ProfileProxy GetProfileClient() {
            // The address is read when the wrapper is created, so a later change to
            // ProxyHelper.ControlServerName reaches only wrappers built after it.
            return new ProfileProxy(new ProfileBinding(), new EndpointAddress(ProxyHelper.ProfileAddress));
        }

        public void UpdateMachine5(MachineData5 md) {
            ExecuteServiceCall(() => {
                MyProxy.UpdateMachine5(md);
            });
        }

        public byte[][] UpdateName(string machineStorageName) {
            // The fallback is a two-slot array whose slots are both null, not an empty array.
            byte[][] updateName = new byte[2][];
            ExecuteServiceCall(() => {
                updateName = MyProxy.UpdateName(machineStorageName);
            });
            return updateName;
        }

        public UpdateStatus UpdateDrive(DriveData[] dd) {
            // Add is what callers get if the assignment below never runs.
            UpdateStatus updateDdrive = UpdateStatus.Add;
            ExecuteServiceCall(() => {
                updateDdrive = MyProxy.UpdateDrive(dd);
            });

            return updateDdrive;
        }

        public void MachineHeartbeat(bool allowStorage, bool isSipOk, bool isPaused) {
            ExecuteServiceCall(() => {
                MyProxy.MachineHeartbeat(allowStorage, isSipOk, isPaused);
            });
        }

        public AccountStatus2 GetAccountStatus() {
            AccountStatus2 status = null;
            ExecuteServiceCall(() => {
                status = MyProxy.GetAccountStatus2();
            });

            // Returns null whenever the inherited Success flag is false, even if the lambda had
            // already assigned a status.
            if (Success == false) {
                return null;
            }

            return status;
        }

        /// <summary>
        /// Registers this machine with the account named by userName and password; the reply
        /// carries the machine's storage name, password, keys and control server.
        /// </summary>
        public RegisterMachineResult2 RegisterMachine(string userName, string password, string friendlyName, bool noteBook) {
            // UnknownError is the reply callers get if the service call never assigns a result.
            RegisterMachineResult2 result = new RegisterMachineResult2 { MachineStatus = RegisterMachineStatus2.UnknownError };
            ExecuteServiceCall(() => {
                result = MyProxy.RegisterMachine3(userName, password, friendlyName, noteBook);
            });
            return result;
        }

        public void SetPartnerID(int partnerID) {
            ExecuteServiceCall(() => {
                MyProxy.SetPartnerID(partnerID);
            });
        }
    }
}
