#region Usings

using System;
using System.Diagnostics;
using System.Security.Permissions;
using System.ServiceProcess;
using System.Timers;
using SOLROTIA.Common;
using SOLROTIA.Engine;
using SOLROTIA.IO;
using SOLROTIA.Logging;

#endregion

namespace DataProtectionService
{
    /// <summary>
    /// The Data Protection Service class which runs as a windows service.
    /// </summary>
    [SecurityPermission(SecurityAction.Demand, Flags = SecurityPermissionFlag.ControlAppDomain)]
    public class DataProtectionService : ServiceBase
    {
        #region Data Members

        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Static, so one engine instance is shared by every handler for the life of the process.
        /// </summary>
        private static MasterEngine solrotiaEngine = new MasterEngine();
        /// <summary>
        /// Serializes custom commands so Pause and Resume never run against the engine at the same
        /// time.
        /// </summary>
        private static object CustomCommandSyncRoot = new object();

        #endregion
        /// <summary>
        /// Initializes a new instance of the <see cref="DataProtectionService"/> class.
        /// </summary>
        public DataProtectionService()
        {
            InitializeComponent();

            // These flags must be set here, before the service starts, or power and shutdown
            // notifications are not delivered.
            CanHandlePowerEvent = true;
            CanShutdown = true;

            // This catches unhandled exceptions and stops us from killing the service.
            // Note: we can't do any logging because this is too early in the process cycle.

            try
            {
                AppDomain current = AppDomain.CurrentDomain;
                // Subscribing on the current domain covers exceptions raised on any thread in it.
                current.UnhandledException += UnhandledExceptionHandler;
            }
            catch {  }
        }

        /// <summary> 
        /// Handler for when service starts.
        /// </summary>
        protected override void OnStart(string[] args)
        {
           // The logger comes first so the later start steps can log. Permissions are checked
           // before the engine starts because the engine writes to that folder.
           LANVADEXLogger.Initialize("SOLROTIA", Paths.LogPath);

           EnsurePermissions();

           RunOnce();

            // If Start throws, OnStart fails and the service control manager reports that the
            // service could not start.
            solrotiaEngine.Start();
            base.OnStart(args);
        }

        /// <summary>
        /// Handler for when service receives a custom command.
        /// </summary>
        protected override void OnCustomCommand(Int32 command)
        {
            LANVADEXLogger.Debug(LogKey.DataProtectionService, "*********Received custom command " + command + " *******************");

                lock (CustomCommandSyncRoot)
                {
                    // The control manager only forwards values 128 to 255 here. Values matching no
                    // case are ignored.
                    switch ((CustomCommands.CustomCommandTypes) command)
                    {
                        case CustomCommands.CustomCommandTypes.Pause:
                            solrotiaEngine.Pause();
                            break;
                        case CustomCommands.CustomCommandTypes.Resume:
                            solrotiaEngine.Resume();
                            break;

                    }

                }
        
        }

        /// <summary>
        /// Handler for when service is stopped.
        /// </summary>
        protected override void OnStop()
        {
            // The engine stops before the base class reports the service as stopped.
            solrotiaEngine.Stop();
            base.OnStop();
        }

        /// <summary>
        /// Handler for power state changes.
        /// </summary>
        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            // The engine is told first. The base class result is returned, which grants power
            // query requests.
            solrotiaEngine.OnPowerEvent(powerStatus);
            return base.OnPowerEvent(powerStatus);
        }



        /// <summary>
        /// Ensures that the permissions on the current working data folder the service writes to are set up properly.
        /// We do this in case the user moved the data folder somewhere
        /// where our service doesn't have permissions.
        /// </summary>
        public static void EnsurePermissions()
        {
            PermissionsHelper.VerifyAccessPermissions(new DirectoryInfo(SOLROTIA.IO.Globals.AppDataPath));
        }

        private static void RunOnce()
        {
           
        }


        /// <summary>
        /// The last ditch catch of all unhandled exceptions. We don't want
        /// such an exception to crash the system, so it is only logged.
        /// </summary>
        private static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            try
            {
                if (args != null)
                {
                    try
                    {
                        // The cast throws if a non-Exception object was thrown; the catch then
                        // logs a message without details.
                        LANVADEXLogger.Error(LogKey.DataProtectionService,
                                "Unhandled exception in SOLROTIA.", (Exception)args.ExceptionObject, true);
                    }
                    catch
                    {
                        // This is absolutely the last attempt to get the exception info.
                        LANVADEXLogger.Warn(LogKey.DataProtectionService,
                                "Unhandled exception in SOLROTIA.");
                    }
                }
            }
            catch { }
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Components are disposed only on explicit Dispose, not from the finalizer path.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

		#region Component Designer generated code
		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			components = new System.ComponentModel.Container();
			this.ServiceName = SOLROTIA.Common.Globals.BackupProcessName;
		}
		#endregion
    }   
}
