/*
 * Backs the help view: each of six click handlers hands a fixed support address to
 * ControlHelper.LaunchLink, and two read-only properties report file versions for binding.
 * DataContext is the control itself, so bindings in the markup resolve against ServiceVersion and
 * TrayAppVersion. Both versions come from the file version resource of executables on disk, not
 * from assembly metadata.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using SolmeRen.ViewModels;
using SOLROTIA.Messaging;
using SOLROTIA.Common;
using SolmeRen.Controls;
using System.Reflection;
using System.Diagnostics;
using System.ServiceModel;
using System.IO;

namespace SolmeRen.Panels {
    /// <summary>
    /// Interaction logic for HelpPanel.xaml
    /// </summary>
    public partial class HelpPanel : UserControl {

        /// <summary>
        /// Support addresses, each passed unchanged to ControlHelper.LaunchLink by its matching
        /// click handler.
        /// </summary>
        private const string URL_FAQ = "http://www.backupservice.example/support.aspx?page=faq";
        private const string URL_KB = "http://www.backupservice.example/support.aspx?page=knowledgebase";
        private const string URL_CONTACT = "http://www.backupservice.example/contact.aspx";
        private const string URL_PRIVACY = "http://www.backupservice.example/support.aspx?page=privacy";
        private const string URL_PRICING = "http://www.backupservice.example/support.aspx?page=pricing ";
        private const string URL_TERMS = "http://www.backupservice.example/support.aspx?page=terms";
        /// <summary>
        /// File names used by ServiceVersion to derive the service executable's path from this
        /// assembly's path.
        /// </summary>
        private const string FILENAME_SERVICE = "DataProtectionService.exe";
        private const string FILENAME_TRAYAPP = "SolmeRen.exe";

        public HelpPanel() {
            // Set before InitializeComponent so the markup's bindings to the version properties
            // find this control as their source.
            this.DataContext = this;
            InitializeComponent();
        }
        private void FAQLink_Click(object sender, RoutedEventArgs e) {
            ControlHelper.LaunchLink(URL_FAQ);
        }
        private void KBLink_Click(object sender, RoutedEventArgs e) {
            ControlHelper.LaunchLink(URL_KB);
        }
        private void ContactLink_Click(object sender, RoutedEventArgs e) {
            ControlHelper.LaunchLink(URL_CONTACT);
        }
        private void PrivacyLink_Click(object sender, RoutedEventArgs e) {
            ControlHelper.LaunchLink(URL_PRIVACY);
        }
        private void TermsLink_Click(object sender, RoutedEventArgs e) {
            ControlHelper.LaunchLink(URL_TERMS);
        }
        private void PricingLink_Click(object sender, RoutedEventArgs e) {
            ControlHelper.LaunchLink(URL_PRICING);
        }

        public String ServiceVersion {
            get {
                System.Reflection.Assembly a = System.Reflection.Assembly.GetExecutingAssembly();
                // Swaps the tray app file name for the service file name in the full path, so the
                // service is looked for in the same folder; e.g. C:\App\SolmeRen.exe becomes
                // C:\App\DataProtectionService.exe. If the name does not occur, Replace leaves the
                // path unchanged.
                String servicePath = a.Location.Replace(FILENAME_TRAYAPP, FILENAME_SERVICE);
                if (File.Exists(servicePath)) {
                    return FileVersionInfo.GetVersionInfo(servicePath).FileVersion.ToString();
                }
                else {
                    // Shown in place of a version when no file exists at the derived path.
                    return "Information unavailable";
                }
            }
        }
        public String TrayAppVersion {
            get {
                System.Reflection.Assembly a = System.Reflection.Assembly.GetExecutingAssembly();
                // Reads the file version of the running assembly's own file, with no existence
                // check.
                return FileVersionInfo.GetVersionInfo(a.Location).FileVersion.ToString();
            }
        }
    }
}
