using System.Windows;

namespace SolmeRen.Panels
{
    /// <summary>
    /// The wizard step that chooses a full or a partial restore; the choice goes in the spec.
    /// </summary>
    public partial class RestoreTypeSelectPanel : RestoreWizardPanel
    {
        private readonly RestorePanel.RestoreSpec spec;

        public RestoreTypeSelectPanel(RestorePanel.RestoreSpec spec)
        {
            this.spec = spec;
            InitializeComponent();
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            spec.Type = PartialRestore.IsChecked == true ? RestorePanel.RestoreType.Partial : RestorePanel.RestoreType.Full;
            RaiseOnNext();
        }
    }
}
