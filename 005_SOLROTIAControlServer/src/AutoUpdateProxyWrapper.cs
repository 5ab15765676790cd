/*
 * Fetches the tray app updater file from the auto-update service for a given version, using a
 * client built from AutoUpdateBinding and ProxyHelper.AutoUpdateAddress that ProxyWrapper signs in
 * with the caller's credentials.
 */
using System.ServiceModel;
using SOLROTIA.ControlServer.AutoUpdateService;
using SOLROTIA.ControlServer.Bindings;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.Common;

namespace SOLROTIA.ControlServer
{
    public class AutoUpdateProxyWrapper : ProxyWrapper<AutoUpdateClient, IAutoUpdate>
    {
        public AutoUpdateProxyWrapper(Credentials creds)
            : base(GetAutoUpdateClient(), creds) { }

        public byte[] GetTrayAppUpdaterFile(string version)
        {
            byte[] bytes = null;

            ExecuteServiceCall(delegate
            {
                bytes = MyProxy.GetTrayAppUpdaterFile2(version);
            });
            // Stays null when the call fails, because ExecuteServiceCall handles the error;
            // Success tells that case apart from a null reply.
            return bytes;
        }

        private static AutoUpdateClient GetAutoUpdateClient()
        {
            return new AutoUpdateClient(new AutoUpdateBinding(),
                                    new EndpointAddress(ProxyHelper.AutoUpdateAddress));
        }
    }
}
