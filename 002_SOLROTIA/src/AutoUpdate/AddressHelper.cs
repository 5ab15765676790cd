using SOLROTIA.Config;

namespace SOLROTIA.AutoUpdate
{
    static class AddressHelper
    {
        /// <summary>
        /// The update download and the certificate checks both contact this one endpoint.
        /// </summary>
        public static string GetAutoUpdateAddress()
        {
            return SOLROTIA.ControlServer.ProxyWrapper.ProxyHelper.AutoUpdateAddress;
        }
    }
}
