using System;
using System.Text;
using System.Security.Principal;
using System.Threading;

using SOLROTIA.Logging;
using System.Diagnostics;
using System.Management;
using System.Security.Cryptography.X509Certificates;
using System.Net;
using SOLROTIA.Config;
using System.Security.Cryptography;
using System.ServiceModel;

namespace SOLROTIA.AutoUpdate
{
    /// <summary>
    /// Owns the worker thread; the service calls OnStart and OnStop.
    /// </summary>
    public class UpdateEngine
    {
        #region Properties

        public BaseThread UpdateThread { get; set; }
        public string Name { get; protected set; }

        #endregion

        public UpdateEngine()
        {
            Name = "Update Engine";
        }

        // ***************************
        public void OnStart()
        {
            try
            {

                // A new thread object on each start, since a managed thread cannot be started
                // twice.
                UpdateThread = new AutoUpdateThread();

                LogInfo(string.Format("Starting {0}", Name));

                try
                {
                    // Idle priority class puts update work behind other programs; a failure here
                    // is logged and startup continues.
                    Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.Idle;
                }
                catch (Exception ex)
                {
                    // We don't care too much if this is unsuccessful.
                    LogError("Error setting update service process priority", ex);
                }

                // Returns at once; the worker thread starts 15 seconds later.
                UpdateThread.Start();

                LogInfo(string.Format("{0} started normally", Name));
            }
            catch (Exception ex)
            {
                LogError("Error Starting Update Service", ex);
            }
        }
        // ***************************

        // ***************************
        public void OnStop()
        {
            try
            {
                LogInfo(string.Format("Stopping {0}", Name));

                UpdateThread.InitiateShutdown();
                // Must follow InitiateShutdown: Kill interrupts but does not set Cancel, so on its
                // own Run would call Work again.
                UpdateThread.Kill();

                LogInfo(string.Format("{0} stopped normally", Name));
            }
            catch (Exception ex)
            {
                LogError("Error stopping backup service", ex);
            }
        }
        // ***************************

        // ***************************
        private static void LogInfo(string msg)
        {
            LANVADEXLogger.Info(LogKey.Update, msg);
        }
        // ***************************

        // ***************************
        private static void LogError(string msg, Exception ex)
        {
            LANVADEXLogger.Error(LogKey.Update, msg, ex);
        }
        // ***************************

        // ---------------
        public static void SleepHours(uint hours)
        {
            // All three helpers multiply in uint; sleeps must stay at or below int.MaxValue ms,
            // about 35,791 minutes, or Convert.ToInt32 throws OverflowException to the caller.
            SleepMinutes(hours * 60);
        }
        // ---------------
        // ---------------
        public static void SleepMinutes(uint minutes)
        {
            SleepSeconds(minutes * 60);
        }
        // ---------------
        // ---------------
        public static void SleepSeconds(uint seconds)
        {
            Sleep(seconds * 1000);
        }
        // ---------------
        // ---------------
        public static void Sleep(uint milliseconds)
        {
            try
            {
                // An interrupt ends the sleep early and returns normally, so callers must check
                // Cancel after sleeping. A caught ThreadAbortException is still raised again when
                // its catch block ends.
                Thread.Sleep(Convert.ToInt32(milliseconds));
            }
            catch (ThreadAbortException)
            {
                // InitiateShutdown canceled it.
            }
            catch (ThreadInterruptedException)
            {
                // We were probably booted from this wait state due to a shutdown request.
            }
        }
        // ---------------

    }

    /// <summary>
    /// Checks the update server's TLS certificate chain with its own HTTP request, apart from the
    /// WCF download.
    /// </summary>
    class CertValidation
    {
        public static bool IsValidCert()
        {
            // A retry count of 5 means up to six attempts.
            return ValidateCert(5);
        }

        static bool ValidateCert()
        {
            return ValidateCert(0);
        }

        static bool ValidateCert(int retryTimes)
        {
            int retry = 0;
            do
            {
                retry++;
                // A new request per attempt; the certificate is read from its ServicePoint once
                // the response has come back.
                HttpWebRequest request = WebRequest.Create(AddressHelper.GetAutoUpdateAddress()) as HttpWebRequest;

                // The response body is not used and is disposed at once. A request that throws
                // ends the method instead of counting as a retry.
                using (request.GetResponse())
                {
                }

                if (request.ServicePoint.Certificate != null)
                {
                    X509Certificate2 cert2 = new X509Certificate2(request.ServicePoint.Certificate);
                    X509Chain chain = new X509Chain();
                    // Revocation is not consulted when building this chain; GetChainData checks
                    // online for its log report.
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    if (chain.Build(cert2))
                        return true;
                }
            } while (retry <= retryTimes);
            return false;
        }

        /// <summary>
        /// Diagnostic text for the log only; its online revocation check can give a different
        /// status from ValidateCert.
        /// </summary>
        public static string GetChainData()
        {
            StringBuilder buf = new StringBuilder();

            HttpWebRequest request = WebRequest.Create(AddressHelper.GetAutoUpdateAddress()) as HttpWebRequest;

            using (request.GetResponse())
            {
            }

            if (request.ServicePoint.Certificate != null)
            {
                X509Certificate2 cert2 = new X509Certificate2(request.ServicePoint.Certificate);
                X509Chain chain = new X509Chain();
                chain.ChainPolicy.RevocationMode = X509RevocationMode.Online;
                chain.Build(cert2);

                buf.AppendFormat("Chain Information");
                buf.AppendFormat("Chain revocation flag: {0}", chain.ChainPolicy.RevocationFlag);
                buf.AppendFormat("Chain revocation mode: {0}", chain.ChainPolicy.RevocationMode);
                buf.AppendFormat("Chain verification flag: {0}", chain.ChainPolicy.VerificationFlags);
                buf.AppendFormat("Chain verification time: {0}", chain.ChainPolicy.VerificationTime);
                buf.AppendFormat("Chain status length: {0}", chain.ChainStatus.Length);
                buf.AppendFormat("Chain application policy count: {0}", chain.ChainPolicy.ApplicationPolicy.Count);
                buf.AppendFormat("Chain certificate policy count: {0} {1}", chain.ChainPolicy.CertificatePolicy.Count, Environment.NewLine);

                //Output chain element information.
                buf.AppendFormat("Chain Element Information");
                buf.AppendFormat("Number of chain elements: {0}", chain.ChainElements.Count);
                buf.AppendFormat("Chain elements synchronized? {0} {1}", chain.ChainElements.IsSynchronized, Environment.NewLine);

                System.Security.Cryptography.X509Certificates.X509ChainElementEnumerator enumerator = chain.ChainElements.GetEnumerator();

                while (enumerator.MoveNext())
                {
                    X509ChainElement element;
                    element = enumerator.Current;
                    buf.AppendFormat("Element issuer name: {0}", element.Certificate.Issuer);
                    buf.AppendFormat("Element certificate valid until: {0}", element.Certificate.NotAfter);
                    buf.AppendFormat("Element certificate is valid: {0}", element.Certificate.Verify());
                    buf.AppendFormat("Element error status length: {0}", element.ChainElementStatus.Length);
                    buf.AppendFormat("Element information: {0}", element.Information);
                    buf.AppendFormat("Number of element extensions: {0}{1}", element.Certificate.Extensions.Count, Environment.NewLine);

                    // Per-element status lines are written only when the chain reports more than
                    // one status.
                    if (chain.ChainStatus.Length > 1)
                    {
                        for (int index = 0; index < element.ChainElementStatus.Length; index++)
                        {
                            buf.AppendFormat(element.ChainElementStatus[index].Status.ToString());
                            buf.AppendFormat(element.ChainElementStatus[index].StatusInformation);
                        }
                    }
                }
            }
            return buf.ToString();
        }
    }

}
