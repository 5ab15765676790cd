/*
 * A user control that loads its markup and, when its join link is clicked, passes a fixed
 * subscription address to ControlHelper.LaunchLink.
 */
using System.Windows;
using System.Windows.Controls;
using SolmeRen.Controls;

namespace SolmeRen.Panels
{
    /// <summary>
    /// Interaction logic for DeactivatedAccountPanel.xaml
    /// </summary>
    public partial class DeactivatedAccountPanel : UserControl
    {
        const string URL_JOIN = "http://www.backup-vendor.example/subscription.aspx";

        #region Constructor

        public DeactivatedAccountPanel()
        {
            // Builds the content defined in the XAML; the markup's named elements do not exist
            // until this runs.
            InitializeComponent();
        }

        #endregion

        #region Event Handlers

        private void JoinLink_Click(object sender, RoutedEventArgs e)
        {
            // Every click passes the same constant, and no state is kept between clicks.
            ControlHelper.LaunchLink(URL_JOIN);
        }

        #endregion
    }
}
