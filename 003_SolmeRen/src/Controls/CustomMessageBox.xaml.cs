using System.Windows;

namespace SolmeRen.Controls
{
    /// <summary>
    /// The client's message box: the text and OK, OK/Cancel or Yes/No. ShowDialog gives true for
    /// OK or Yes.
    /// </summary>
    public partial class CustomMessageBox : Window
    {
        public enum ButtonConfiguration
        {
            Ok,
            OkCancel,
            YesNo
        }

        public CustomMessageBox(Window owner, string message)
            : this(owner, message, ButtonConfiguration.Ok)
        {
        }

        public CustomMessageBox(Window owner, string message, ButtonConfiguration buttons)
        {
            InitializeComponent();
            if (owner != null)
                Owner = owner;
            MessageText.Text = message;
            YesButton.Content = buttons == ButtonConfiguration.YesNo ? "Yes" : "OK";
            NoButton.Content = buttons == ButtonConfiguration.YesNo ? "No" : "Cancel";
            NoButton.Visibility = buttons == ButtonConfiguration.Ok ? Visibility.Collapsed : Visibility.Visible;
        }

        private void YesButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void NoButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
