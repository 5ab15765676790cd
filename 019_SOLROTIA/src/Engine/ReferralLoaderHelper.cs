/*
 * Handles the referral token and loader at engine start. MasterEngine.CheckReferralToken checks
 * for a token file, reads it, deletes it and uploads a positive value as the partner ID. It then
 * kills any running loader process and, if one was found, launches the loader's silent uninstall.
 */
using System;
using System.Diagnostics;
using System.IO;
using SOLROTIA.ControlServer.ProxyWrapper;
using SOLROTIA.Common;
using SOLROTIA.Config;

namespace SOLROTIA.Engine
{
    public static class ReferralLoaderHelper
    {
        /// <summary>
        /// The token file sits in a fixed folder under the common application data directory.
        /// </summary>
        private static string TokenPath = Path.Combine(String.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}{1}", Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "\\TormeTec"), "referral.dat");

        public static bool TokenExists()
        {
            return File.Exists(TokenPath);
        }

        /// <summary>
        /// Returns -1 when the file is missing; int.TryParse yields 0 when the text isn't a whole
        /// number, for example "abc" gives 0.
        /// </summary>
        public static int ReadToken()
        {
            var tokenValue = -1;

            if (TokenExists())
            {
                var fileValue = File.ReadAllText(TokenPath);
                int.TryParse(fileValue, out tokenValue);
            }

            return tokenValue;
        }

        public static void DeleteToken()
        {
            if (TokenExists())
            {
                File.Delete(TokenPath);
            }
        }

        public static bool StopLoader()
        {
            var foundProcess = false;

            // Every process with this name is killed; true means at least one was.
            foreach (var proc in Process.GetProcessesByName("LANVADEXLoader"))
            {
                proc.Kill();
                foundProcess = true;
            }

            return foundProcess;
        }

        public static void UninstallLoader()
        {
            var msi = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "msiexec");
            // msiexec /x with /q removes the product without a user interface; Process.Start does
            // not wait for it to finish.
            Process.Start(msi, "/x {CFA77064-3070-40BF-88E3-DCF7682D1B29} /q");
        }

        internal static void UploadPartnerID(int tokenValue)
        {
            // The proxy authenticates with the machine's storage name and password and is disposed
            // after the call.
            using (var profileProxy = new ProfileProxyWrapper(new Credentials(CurrentConfig.Instance.MachineStorageName.ToString(), CurrentConfig.Instance.MachinePassword)))
            {
                profileProxy.SetPartnerID(tokenValue);
            }
        }
    }
}
