/*
 * Modal window shown when a link cannot be opened: the constructor fills in a fixed apology and
 * the address so the user can open it in a browser, and the OK button closes it.
 */
using System.Windows;
using System.Windows.Controls;
using SOLROTIA.Config;
using System.Data.Linq;
using System.Net.NetworkInformation;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using SOLROTIA.ControlServer;
using System.Data.SqlClient;
using System.Data.Common;
using SOLROTIA.Restore;

namespace SolmeRen.Controls
{
    /// <summary>
    /// Interaction logic for FailedToOpenLinkDialog.xaml
    /// </summary>
    public partial class FailedToOpenLinkDialog : Window
    {
        public FailedToOpenLinkDialog(string url)
        {
            InitializeComponent();

            MessageText.Text = "Sorry we encountered an unexpected error.  To open the link, please navigate to the following location in your favorite browser: ";

            LinkText.Text = url;
        }

        private void OKButton_Click(object sender, RoutedEventArgs e)
        {
            // Closing returns control to the caller's ShowDialog.
            this.Close();
        }
    }
}
