using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace DrareRen.DataProtectionUpdateService
{
    /// <summary>
    /// Found by installer tools through this attribute; installs an automatically started service
    /// under LocalSystem.
    /// </summary>
    [RunInstaller(true)]
    public class ProjectInstaller : Installer
    {
        // ---------------
        public ProjectInstaller()
        {
            InitializeComponent();
        }
        // ---------------

        // ---------------
        private System.ComponentModel.IContainer components;
        private ServiceInstaller serviceInstaller1;
        private ServiceProcessInstaller serviceProcessInstaller1;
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
            this.serviceInstaller1 = new ServiceInstaller();
            this.serviceProcessInstaller1 = new ServiceProcessInstaller();

            this.serviceInstaller1.Description = "Updates TormeTec Backup Service";
            this.serviceInstaller1.DisplayName = "TormeTec Update Service";
            this.serviceInstaller1.ServiceName = "TormeTec Update Service";
            this.serviceInstaller1.StartType = ServiceStartMode.Automatic;
            this.serviceProcessInstaller1.Account = ServiceAccount.LocalSystem;
            this.serviceProcessInstaller1.Password = null;
            this.serviceProcessInstaller1.Username = null;
            this.Installers.AddRange(new System.Configuration.Install.Installer[] { this.serviceInstaller1, this.serviceProcessInstaller1 });
        }
        #endregion

    }
}
