/*
 * A background worker that checks for a tray-app updater every 61 minutes until cancelled. Each
 * pass reads the running assembly's file version and asks the update service for updater bytes for
 * that version. Any bytes it gets are written to a uniquely named exe in the temp folder. The file
 * must pass both a WinVerifyTrust signature check and a certificate check before it is marked
 * ready and an "update available" message is posted. Once an update is held, later passes skip the
 * download. RunUpdater then starts the saved file and shuts the app down.
 */
using System;
using System.Diagnostics;
using SolmeRen.Threading;
using System.ComponentModel;
using System.Threading;
using System.IO;
using SOLROTIA.ControlServer;
using SOLROTIA.Common;
using System.Reflection;
using SolmeRen.Messaging;
using SOLROTIA.Messaging;
using System.Runtime.InteropServices;
using SOLROTIA.Logging;
using SOLROTIA.Config;

namespace SolmeRen
{
    class UpdateProcessor : ClientAppWorkerThread
    {
        /// <summary>
        /// The constructor is private and Instance is static, so all callers share one worker.
        /// </summary>
        private UpdateProcessor()
            : base("UpdateProcessor", ThreadPriority.Normal)
        {
        }
        public static UpdateProcessor Instance = new UpdateProcessor();
        private const string UpdaterFilePreface = "TormeTecTrayUpdate-";
        /// <summary>
        /// The sleep works out to 61 × 60000 = 3,660,000 ms between passes.
        /// </summary>
        private const int UpdateIntervalMinutes = 61;

        private int UpdateFailureCount;
        private int CheckForUpdateCount;
        /// <summary>
        /// This counter and VerifyCodeCount limit how often each verification failure is logged as
        /// Fatal; from the tenth failure on, nothing is logged.
        /// </summary>
        private int CertFailedCount;
        private int VerifyCodeCount;
        /// <summary>
        /// This flag is set only after the file has been saved and has passed both checks;
        /// RunUpdater acts on it and not on UpdateFile.
        /// </summary>
        private bool IsUpdateReady;
        private string UpdateFile;
        private string TempFolder = Path.GetTempPath();
        private object UpdaterFileLock = new object();

        /// <summary>
        /// This is true as soon as a file name is assigned, which happens before verification, so
        /// for a moment it can differ from IsUpdateReady.
        /// </summary>
        public bool IsUpdatePending
        {
            get
            {
                return this.UpdateFile != null;
            }
        }

        /// <summary>
        /// Runs the updater for initial installation and possible reinstall.
        /// </summary>
        public void RunUpdater()
        {
            try
            {
                // Remove the message here because the new version will replace it.
                ClientMessageBroker.Instance.RemoveMessage("E45FA40D-4EE8-4020-986D-29B95C006699");
                // The message is removed even when nothing is ready; SendUpdateFound adds it back
                // on a later pass once an update is saved.
                if (!this.IsUpdateReady)
                {
                    LANVADEXLogger.Warn(LogKey.UpdateProcessorUpdateNotCalled, "Run updater called but there is no update downloaded.");
                }
                else
                {
                    // CleanShutdown runs only if Process.Start returns; if Start throws, the catch
                    // logs the error and the app keeps running.
                    Process.Start(this.UpdateFile);
                    ((App)App.Current).CleanShutdown();
                }
            }
            catch (Exception exc)
            {
                LANVADEXLogger.Error(LogKey.UpdateProcessorRunUpdater,
                    "Control center updateprocessor RunUpdater error.",
                    exc);
            }
        }

        protected override void DoThreadWork(DoWorkEventArgs args)
        {
            while (!this.Cancel)
            {
                // The pre-increment makes the first pass log 1.
                LANVADEXLogger.Debug(LogKey.UpdateProcessor, string.Format("Update checks = {0}",++this.CheckForUpdateCount));
                LANVADEXLogger.Debug(LogKey.UpdateProcessor, string.Format("Update failures = {0}",this.UpdateFailureCount));
                try
                {
                    string currentVersion = FileVersionInfo.GetVersionInfo(Assembly.GetExecutingAssembly().Location).FileVersion;
                    LANVADEXLogger.Debug(LogKey.UpdateProcessorRunUpdater, "Current File Version: " + currentVersion);

                    // SaveUpdateToDisk also returns true when an update is already held, so every
                    // such pass reaches SendUpdateFound, and its own check keeps a single message.
                    if( SaveUpdateToDisk( currentVersion ))
                    {
                        SendUpdateFound();
                    }
                }
                catch (Exception exc)
                {
                    LANVADEXLogger.Error(LogKey.UpdateProcessor,
                        "Update processor error.",
                        exc,
                        true);
                }

                // Cancel is checked only at the loop head, so a cancel that arrives during this
                // sleep is seen only when the sleep ends.
                Thread.Sleep(UpdateIntervalMinutes * 60000);
            }
        }

        private void DeleteOldUpdates()
        {
            // This matches every file named TormeTecTrayUpdate-*.exe in the temp folder, including
            // earlier downloads from this same code.
            foreach (string oldFile in Directory.GetFiles(this.TempFolder,UpdaterFilePreface + "*" + ".exe"))
            {
                File.Delete(oldFile);
            }
        }

        private void SendUpdateFound()
        {
            // RunUpdater removes the message under this same key.
            if (ClientMessageBroker.Instance.GetMessage("E45FA40D-4EE8-4020-986D-29B95C006699") != null)
            {
                return; // It's already sent.
            }

            LANVADEXLogger.Debug(LogKey.UpdateProcessor, "Sending update message.");

            ClientMessageBroker.Instance.AddMessage(
                "E45FA40D-4EE8-4020-986D-29B95C006699",
                MessageType.UpdateAvailable,
                MessagePriority.Medium,
                MessageScope.MessageCenter,
                "A TormeTec update is available");
        }

        private bool SaveUpdateToDisk(string currentVersion)
        {
            LANVADEXLogger.Debug(LogKey.UpdateProcessor, "Checking for Updates");

            if (this.Cancel)
            {
                return false;
            }

            // Once a file is held, the service is not called again for the rest of this process's
            // life.
            if (this.UpdateFile != null)
            {
                // proper result after the update has been somehow set.
                return true;
            }

            byte[] updateBytes = this.GetUpdaterBytes(currentVersion);

            // A null result and an empty array both mean no update.
            if (updateBytes != null && updateBytes.Length > 0)
            {
                // A fresh GUID gives each download a new name, for example
                // TormeTecTrayUpdate-<guid>.exe, so it never collides with an older file.
                this.UpdateFile = Path.Combine(this.TempFolder, UpdaterFilePreface + Guid.NewGuid() + ".exe");

                if (this.SaveAndVerifyExec(updateBytes, this.UpdateFile))
                {
                    LANVADEXLogger.Debug(LogKey.UpdateProcessor, "Update found");

                    this.IsUpdateReady = true;

                    // A cancel at this point returns false and posts no message, but UpdateFile
                    // and IsUpdateReady stay set.
                    if (this.Cancel)
                    {
                        LANVADEXLogger.Debug(LogKey.UpdateProcessor, "Update processor cancelled.");
                        return false;
                    }

                    return true;
                }
                // A file that failed to save or verify is not pending, so the next check downloads again.
                this.UpdateFile = null;
            }
            else
            {
                LANVADEXLogger.Debug(LogKey.UpdateProcessor, "NO Update Found!");
            }

            return false;
        }

        private byte[] GetUpdaterBytes(string version)
        {
            // A new proxy is built on each call, using the machine's stored name and password.
            AutoUpdateProxyWrapper proxy = new AutoUpdateProxyWrapper(new Credentials(
                CurrentConfig.Instance.MachineStorageName.ToString(),
                CurrentConfig.Instance.MachinePassword));

            // The finally block disposes the proxy even when the call throws; the exception still
            // reaches the catch in DoThreadWork.
            try
            {
                return proxy.GetTrayAppUpdaterFile(version);
            }
            finally
            {
                if (proxy != null)
                {
                    proxy.Dispose();
                }
            }
        }

        private bool SaveAndVerifyExec(byte[] execbytes, string path)
        {
            // The && short-circuits, so verification runs only after a successful write.
            return this.SaveExec(execbytes, path) && this.VerifyExec(path);
        }

        private bool VerifyExec(string path)
        {
            // The file signature is checked first; the certificate check runs only for a signed
            // file.
            if (this.VerifyFileCodeSigning(path) == false)
            {
                if (++this.VerifyCodeCount < 10)
                {
                    LANVADEXLogger.Fatal(LogKey.UpdateProcessor, "Unsigned updater detected!!!!!!!!!!!!!!", new Exception("Unsigned updater detected!"));
                }
                // After ten failures only the logging stops: an unsigned updater is never run.
                return false;
            }

            // A signed file is still rejected if this check fails.
            if (CertValidation.IsValidCert() == false)
            {
                if (++this.CertFailedCount < 10)
                {
                    LANVADEXLogger.Fatal(LogKey.UpdateProcessor, "Tried to run update from non verified website. ChainData: " + CertValidation.GetChainData(), new Exception("non verified website!"));
                }
                return false;
            }
            return true;
        }

        private bool VerifyFileCodeSigning(string path)
        {
            //If returns 0 then passes verification.......................
            uint result = VerifyCodeSigning.WinVerifyTrust(path);
            // By the comment above, 0 means the file passed; any other value is logged and treated
            // as a failure.
            LANVADEXLogger.Debug(LogKey.UpdateProcessor, string.Format("Verify code signing cert on {0}.  Result: {1}", path, result));
            return (0 == VerifyCodeSigning.WinVerifyTrust(path));
        }

        private bool SaveExec(byte[] execBytes, string path)
        {
            try
            {
                // File.Create overwrites any existing file and uses the payload length as its
                // buffer size.
                using (FileStream createStream = File.Create(path, execBytes.Length))
                {
                    createStream.Write(execBytes, 0, execBytes.Length);
                }
            }
            catch (Exception exc)
            {
                LANVADEXLogger.Error(LogKey.UpdateProcessor, "Error saving LANVADEXAutoUpdate.exe", exc);
                // Only write errors increase UpdateFailureCount; verification failures have their
                // own counters.
                this.UpdateFailureCount++;
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Wraps the native Wintrust call so that a file path goes in and a raw result code comes out.
    /// </summary>
    static class VerifyCodeSigning
    {
        [DllImport("Wintrust.dll", PreserveSig = true, SetLastError = false)]
        internal static extern uint WinVerifyTrust(IntPtr hWnd, IntPtr pgActionID, IntPtr pWinTrustData);

        public static uint WinVerifyTrust(string fileName)
        {
            // This is the generic Authenticode verification action, passed to the native call by
            // pointer.
            Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("{00AAC56B-CD44-11d0-8CC2-00C04FC295EE}");

            uint result = 0;
            // Passing Guid.Empty leaves pgKnownSubject as a zero pointer, so no extra buffer is
            // allocated.
            WINTRUST_FILE_INFO fileInfo = new WINTRUST_FILE_INFO(fileName, Guid.Empty);
            using (WINTRUST_DATA data = new WINTRUST_DATA(fileInfo))
            using (UnmanagedPointer guidPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid))), AllocMethod.HGlobal),
                dataPtr = new UnmanagedPointer(Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_DATA))), AllocMethod.HGlobal))
            {
                // These casts take the raw addresses of the two HGlobal buffers that were just
                // allocated.
                IntPtr pGuid = (IntPtr)guidPtr;
                IntPtr pData = (IntPtr)dataPtr;

                // The action GUID and the trust data are copied into unmanaged memory because the
                // native function takes pointers to them.
                Marshal.StructureToPtr(WINTRUST_ACTION_GENERIC_VERIFY_V2, pGuid, true);
                Marshal.StructureToPtr(data, pData, true);

                // The result is returned unchanged; the caller decides what counts as trusted.
                result = WinVerifyTrust(IntPtr.Zero, pGuid, pData);
            }
            return result;
        }
    }
    /// <summary>
    /// Mirrors the native file-info layout; cbStruct records its own marshaled size.
    /// </summary>
    internal struct WINTRUST_FILE_INFO : IDisposable
    {
        /// DWORD->unsigned int
        public uint cbStruct;
        /// LPCWSTR->WCHAR*
        [MarshalAs(UnmanagedType.LPTStr)]
        public string pcwszFilePath;
        /// HANDLE->void*
        public System.IntPtr hFile;
        /// GUID*
        public System.IntPtr pgKnownSubject;

        public WINTRUST_FILE_INFO(string fileName, Guid subject)
        {
            // The size is taken from the marshaled layout, which can differ from the managed one.
            cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
            pcwszFilePath = fileName;

            if (subject != Guid.Empty)
            {
                // A subject buffer is allocated only for a non-empty GUID, and Dispose frees it.
                pgKnownSubject = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(Guid)));
                Marshal.StructureToPtr(subject, pgKnownSubject, true);
            }
            else
            {
                pgKnownSubject = IntPtr.Zero;
            }

            hFile = IntPtr.Zero;

        }

        public void Dispose()
        {
            this.Dispose(true);
        }

        private void Dispose(bool disposing)
        {
            // Only the subject GUID buffer is owned and freed here; the path string and hFile are
            // not released.
            if (this.pgKnownSubject != IntPtr.Zero)
            {
                Marshal.DestroyStructure(this.pgKnownSubject, typeof(Guid));
                Marshal.FreeHGlobal(this.pgKnownSubject);
            }
        }
    }

}
