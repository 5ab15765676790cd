/*
 * WPF window that asks how long to pause and returns the choice in milliseconds through Duration.
 * Duration stays null if the user cancels or closes the window without confirming.
 */
using System.Windows;

namespace SolmeRen.Controls
{
  /// <summary>
  /// Interaction logic for PauseDurationDialog.xaml
  /// </summary>
  public partial class PauseDurationDialog : Window
  {
    #region constructors

    public PauseDurationDialog()
    {
      InitializeComponent();
    }

    #endregion constructors

    #region properties

    public long? Duration { get; private set; }

    #endregion properties

    #region event handlers

    private void OKButton_Click(object sender, RoutedEventArgs e)
    {
      // The options are tested in the order 4, 2, 8 hours, so the first checked one wins. For
      // example, 4 hours gives 4*60*60*1000 = 14,400,000 ms. If none is checked, the window stays
      // open.
      if (Duration4.IsChecked != null && Duration4.IsChecked.Value)
        Duration = 4*60*60*1000L;
      else if (Duration2.IsChecked != null && Duration2.IsChecked.Value)
        Duration = 2 * 60 * 60 * 1000L;
      else if (Duration8.IsChecked != null && Duration8.IsChecked.Value)
        Duration = 8 * 60 * 60 * 1000L;
      else
        return;

      Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
      Duration = null;
      Close();
    }
    #endregion event handlers
  }
}
