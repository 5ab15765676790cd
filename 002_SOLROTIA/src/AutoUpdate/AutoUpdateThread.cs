using System;
using System.Diagnostics;
using System.Linq;
using System.ServiceModel;
using SOLROTIA.AutoUpdate.AutoUpdateService;
using System.IO;
using System.Threading;
using SOLROTIA.LocalServer;
using SOLROTIA.Logging;
using SOLROTIA.Common.Services;
using SOLROTIA.Config;
using SOLROTIA.Common;

namespace SOLROTIA.AutoUpdate
{
    /// <summary>
    /// Each pass sleeps 10 minutes, then, unless an updater is running, deletes old updater files
    /// and checks for an update at most once per interval; on passes with no update it restarts
    /// stopped processes and adds firewall exceptions, then sleeps 7 minutes.
    /// </summary>
    public class AutoUpdateThread : BaseThread
    {
        /// <summary>
        /// Downloads are saved as this prefix plus a GUID; the prefix is how old copies are found
        /// and running ones detected.
        /// </summary>
        private const string UpdaterFilePreface = "TormeTecUpdate-";
        private const string TrayUpdaterFilePreface = "TormeTecTrayUpdate-";
        private const string UpdaterFilePrefaceUncompressed = "SOLROTIA.Updater.exe";
        private const string ServiceName = "TormeTec Backup Service";
        private const string SOLROTIAFile = "DataProtectionService.exe";
        private const string SOLROTIAName = "DataProtectionService";
        
        // ---------------
        private const string CLIENTAPP_NAME = "SolmeRen";
        private const string CLIENTAPP_EXE = "SolmeRen.exe";
        // ---------------
        private const int RunIntervalMinutes = 7;
        /// <summary>
        /// A pass takes at least 17 minutes, so checks land about every 68 minutes: the 61-minute
        /// gate first opens on the fourth pass.
        /// </summary>
        private const int UpdateIntervalMinutes = 61;

        string InstallFolder = Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);
        // ---------------
        int UpdateFailureCount = 0;
        int CheckForUpdateCount = 0;
        int CertFailedCount = 0;
        int VerifyCodeCount = 0;
        // ---------------
        bool isUpdateAvailable = false;
        bool isStartUp = true;

        /// <summary>
        /// Set at construction, so the first check waits a full interval instead of running at
        /// startup.
        /// </summary>
        DateTime lastUpdateCheck = DateTime.Now;
        /// <summary>
        /// Opened once on the first pass and kept for the life of the process.
        /// </summary>
        static UpdateServiceLocalServiceHost localServiceHost;
        // ************************************************
        public AutoUpdateThread()
            : base("AutoUpdateThread")
        {
            LANVADEXLogger.Initialize("UpdateService", SOLROTIA.Logging.Paths.LogPath);
        }

        // ------------------------
        protected override void Work(object sender)
        {
            LANVADEXLogger.Debug(LogKey.Update, string.Format("Update checks = {0}", ++CheckForUpdateCount));
            LANVADEXLogger.Debug(LogKey.Update, string.Format("Update failures = {0}", UpdateFailureCount));

            try
            {
                // start middleware
                if (isStartUp)
                {
                    // Cleared before Open, so an Open that throws is not retried on later passes.
                    isStartUp = false;
                    localServiceHost = new UpdateServiceLocalServiceHost();
                    localServiceHost.IsUpdateAvailableHandler = () => { return isUpdateAvailable; };
                    localServiceHost.Open();
                }

                // The first pass waits these 10 minutes plus the 15-second start delay before
                // doing any work.
                UpdateEngine.SleepMinutes(10);
                 
                
                // While an updater process runs, nothing is deleted, launched or downloaded.
                if (this.Cancel == false && !IsUpdateRunning())
                {
                    DeleteOldUpdates();
                    // Health checks and firewall setup run only on passes where no update was
                    // launched.
                    if (Cancel == false && RunWorker() == false)
                    {
                        if (!IsClientAppRunning())
                        {
                            // The backup service is checked only when the client app is down.
                            CheckSOLROTIAHealth();
                            UpdateEngine.SleepMinutes(1);
                            // Only an actual launch is logged, at error level.
                            bool launched=  SOLROTIA.Common.ProcessLauncher.Launch(Path.Combine(InstallFolder, CLIENTAPP_EXE));
                            if (launched)
                               LANVADEXLogger.Error(LogKey.Update, "Client App has stopped and we restarted it.", new Exception("Client App stopped."));
                        }

                        try
                        {

                            // Repeated on every such pass; any COM failure is only logged.
                            FirewallEnabler fwe = new FirewallEnabler();
                            fwe.setProfile();

                            if (fwe.IsFirewallEnabled())
                            {
                                fwe.EnableApplication(CLIENTAPP_NAME, Path.Combine(InstallFolder, CLIENTAPP_EXE));
                                fwe.EnableApplication(SOLROTIAName, Path.Combine(InstallFolder, SOLROTIAFile));
                            }
                            fwe = null;
                        }
                        catch (Exception exf)
                        {
                            LANVADEXLogger.Error(LogKey.Update, "Enbable Firewall Error", exf, true);
                        }
                        // ---------------
                    }
                }

                // ---------------
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.Update, "Auto update error.", ex, true);
            }

            // Also runs after an error, so a failing pass still waits 7 minutes before the next.
            UpdateEngine.SleepMinutes(RunIntervalMinutes);
        }

        // ***********************
        void DeleteOldUpdates()
        {
            try
            {
                // The first file that cannot be deleted ends the loop for this pass; the rest wait
                // for the next.
                string[] fileSites = Directory.GetFiles(InstallFolder, UpdaterFilePreface + "*.exe");
                foreach (string filename in fileSites)
                    File.Delete(filename);
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.Update, "Error deleting the old updater", ex);
            }
        } // DeleteOldUpdates
        // ***********************

        // ***********************
        bool RunWorker()
        {
            bool updateFound = false;

            // Returns false without contacting the server until the interval has passed since the
            // last check.
            if (lastUpdateCheck.AddMinutes(UpdateIntervalMinutes) > DateTime.Now)
                return false;

            // Stamped before downloading, so a failed or empty download still waits a full
            // interval.
            lastUpdateCheck = DateTime.Now;

            string tempName = string.Format("{0}{1}.exe", UpdaterFilePreface, Guid.NewGuid());
            string path = Path.Combine(InstallFolder, tempName);

            LANVADEXLogger.Debug(LogKey.Update, "Checking for Updates");

            if (this.Cancel == true)
                return updateFound;

            // Null on any download error and empty when there is no update; both count as no
            // update.
            byte[] execbytes = GetUpdaterBytes();
            if (execbytes != null && execbytes.Length > 0)
            {
                LANVADEXLogger.Debug(LogKey.Update, "Update Found!");

                if (this.Cancel == true)
                    return updateFound;

                // Seen by the local host handler from now on; only ever set to true in this class.
                isUpdateAvailable = true;
                // must wait before updating to minimize conflict with user activity
                DateTime start = DateTime.Now;
                // Polls every 5 seconds for up to an hour; after that the update runs even with
                // the client open.
                while (IsClientAppRunning())
                {
                    LANVADEXLogger.Debug(LogKey.Update, "Waiting for clientapp to stop for update.");
                    Thread.Sleep(5000);
                    if (start.AddHours(1) < DateTime.Now)
                    {
                        LANVADEXLogger.Warn(LogKey.Update, "Starting update even though client app is open because it is not checking for the update.");
                        break;
                    }

                    // Another updater that appears during the wait takes over; this download is
                    // dropped and, with the check already stamped, not retried for an interval.
                    if (IsUpdateRunning())
                        return updateFound;
                }

                SaveAndRunExec(execbytes, path);

                // Counts as found even if saving, verification or launch failed, which skips the
                // health and firewall steps this pass.
                updateFound = true;
            }
            else
                LANVADEXLogger.Debug(LogKey.Update, "NO Update Found!");

            return updateFound;
        } // RunWorker
        // ***********************

        // ***********************
        bool IsClientAppRunning()
        {

            // Compares against the exact process name, which has no .exe suffix.
            Process[] processes;

            processes = System.Diagnostics.Process.GetProcesses();

            foreach (Process processname in processes)
                if (processname.ProcessName == CLIENTAPP_NAME)
                    return true;

            return false;
        }

        // ***********************

        // ***********************
        void CheckSOLROTIAHealth()
        {
            LANVADEXLogger.Debug(LogKey.Update, "Checking to see if we need to restart SOLROTIA.");

            // Make sure the SOLROTIA is running.  If not, restart it.
            if (Cancel == false && ServiceOperations.IsBackupServiceRunning() == false)
            {
                UpdateEngine.SleepMinutes(1);
                ServiceOperations.StartBackupService();
                LANVADEXLogger.Error(LogKey.Update, "SOLROTIA has stopped and we restarted it.", new Exception("SOLROTIA stopped."));
            }
        } // CheckSOLROTIAHealth
        // *********************

        // ***********************
        static byte[] GetUpdaterBytes()
        {
            // Logs in with the machine's storage GUID and password from config; every error is
            // logged and turns into null.
            byte[] updaterBytes = null;
            AutoUpdateClient client = null;

            try
            {
                client = new AutoUpdateClient(new AutoUpdateBinding(), new EndpointAddress(AddressHelper.GetAutoUpdateAddress()));
                client.ClientCredentials.UserName.UserName = CurrentConfig.Instance.MachineStorageName.ToString();
                client.ClientCredentials.UserName.Password = CurrentConfig.Instance.MachinePassword;

                updaterBytes = client.GetUpdaterFile2();
            }

            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.Update, string.Format("Error getting updater bytes."), ex);
            }

            finally
            {
                if (client != null)
                {
                    try
                    {
                        // A faulted channel cannot be closed normally, so it is aborted; a Close
                        // that throws is handled the same way.
                        if (client.State != CommunicationState.Faulted)
                            client.Close();
                        else
                            client.Abort();
                    }
                    catch
                    {
                        client.Abort();
                    }
                    client = null;
                }
            }
            return updaterBytes;
        } // GetUpdaterBytes
        // ***********************
        // ***********************
        void SaveAndRunExec(byte[] execbytes, string path)
        {
            // Nothing runs unless the whole file was written.
            if (SaveExec(execbytes, path))
                RunExec(path);
        } // SaveAndRunExec
        // ***********************

        // ***********************
        void RunExec(string path)
        {
            // The signature check comes before the server check and the launch; a rejected file
            // stays on disk until DeleteOldUpdates removes it on a later pass.
            if (VerifyExec(path) == false)
            {
                ++VerifyCodeCount;
                LANVADEXLogger.Fatal(LogKey.Update, "Unsigned updater detected!!!!!!!!!!!!!!", new Exception("Unsigned updater detected!"));
                return;
            }

            // IsValidCert makes up to six attempts against the update server.
            if (CertValidation.IsValidCert() == false)
            {
                ++CertFailedCount;
                LANVADEXLogger.Fatal(LogKey.Update, "Tried to run update from non verified website. ChainData: " + CertValidation.GetChainData(), new Exception("non verified website!"));
                return;
            }

            Process proc = new Process();
            proc.StartInfo.FileName = path;
            // Started directly rather than through the shell, in the install folder, and not
            // awaited; later passes skip work while it shows in the process list.
            proc.StartInfo.UseShellExecute = false;
            proc.StartInfo.WorkingDirectory = InstallFolder;
            proc.Start();
        } // RunExec
        // ***********************

        //***********
        bool VerifyExec(string path)
        {
            uint result = VerifyCodeSigning.WinVerifyTrust(path);

            LANVADEXLogger.Debug(LogKey.Update, string.Format("Verify code signing cert on {0}.  Result: {1}", path, result));

            // Only a zero result from WinVerifyTrust accepts the file.
            return 0 == result;
        } // VerifyExec
        //***********

        
        // ***********************
        bool SaveExec(byte[] execBytes, string path)
        {
            // An exception after File.Create leaves a partial file whose name matches the prefix,
            // so DeleteOldUpdates removes it later.
            try
            {
                //Save to a target file
                using (FileStream fs = File.Create(path, execBytes.Length))
                {
                    fs.Write(execBytes, 0, execBytes.Length);
                }
            }
            catch (Exception ex)
            {
                LANVADEXLogger.Error(LogKey.Update, "Error saving LANVADEXAutoUpdate.exe", ex);
                UpdateFailureCount++;
                return false;
            }
            return true;
        } // SaveExec
        // ***********************

        // ***********************
        public static bool IsUpdateRunning()
        {
            Process[] processes;

            processes = System.Diagnostics.Process.GetProcesses();

            // Substring match, so downloaded updaters, SOLROTIA.Updater and tray updaters all count.
            foreach (Process processname in processes)
                if (processname.ProcessName.Contains(UpdaterFilePreface)
                    || processname.ProcessName.Contains(Path.GetFileNameWithoutExtension(UpdaterFilePrefaceUncompressed))
                    || processname.ProcessName.Contains(TrayUpdaterFilePreface))
                    return true;

            return false;
        } // IsUpdateRunning
        // ***********************
    }
}
