/*
 * A user control that loads its markup and hands a fixed subscription address to
 * ControlHelper.LaunchLink whenever its join link is clicked.
 */
using System.Windows;
using System.Windows.Controls;
using SolmeRen.Controls;

namespace SolmeRen.Panels
{
    /// <summary>
    /// Interaction logic for DeactivatedMachinePanel.xaml
    /// </summary>
    public partial class DeactivatedMachinePanel : UserControl
    {
        const string URL_JOIN = "https://www.backup-vendor.example/subscription.aspx";

        #region Constructor

        public DeactivatedMachinePanel()
        {
            // Builds the elements defined in the XAML, so it must run before any of them are used.
            InitializeComponent();
        }

        #endregion

        #region Event Handlers

        private void JoinLink_Click(object sender, RoutedEventArgs e)
        {
            // Each click sends the same unchanged constant, whatever the sender or event
            // arguments.
            ControlHelper.LaunchLink(URL_JOIN);
        }

        #endregion
    }
}
