using System;
using System.ComponentModel;
using System.ServiceProcess;
using System.Configuration.Install;
using SOLROTIA.Config;

namespace DrareRen.DataProtectionUpdateService
{
    // ############################################################
    // Data Protection Update Service
    public class DataProtectionUpdateService : ServiceBase
    {
        /// <summary>
        /// One engine for the process; OnStart creates its worker thread and OnStop shuts it down.
        /// </summary>
        private static SOLROTIA.AutoUpdate.UpdateEngine ue = new SOLROTIA.AutoUpdate.UpdateEngine();
        private System.ComponentModel.IContainer components;

        // ---------------
        public DataProtectionUpdateService()
        {
            this.InitializeComponent();

            // A failure to register the handler is swallowed so construction still succeeds.
            try
            {
                AppDomain curDomain = AppDomain.CurrentDomain;
                curDomain.UnhandledException += new UnhandledExceptionEventHandler(UnhandledExceptionHandler);
            }
            catch { }
        }
        // ---------------

        // ---------------
        protected override void OnStart(string[] args)
        {
            // Returns quickly: the worker thread is only started by a timer 15 seconds later.
            ue.OnStart();
            base.OnStart(args);
        }
        // ---------------

        // ---------------
        protected override void OnStop()
        {
            // Can block for about ten seconds while the worker thread is joined, after which it is
            // aborted.
            ue.OnStop();
            base.OnStop();
        }
        // ---------------

        // ---------------
        static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs args)
        {
            try
            {
            }
            catch
            {
                // We really can't do much if this fails.
            }
        }
        // ---------------

        // ---------------
        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code
        // ---------------
        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.ServiceName = "Data Protection Update Service";
        }

        #endregion

    }
}
