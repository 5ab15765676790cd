/*
 * Window that lists the paths the backup engine reports it cannot back up. On load it shows a wait
 * cursor and a placeholder header, then fetches the paths on a thread-pool thread. It then
 * marshals back to the UI thread to add one text line per path and restore the cursor.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using SOLROTIA.Common.Threading;
using SOLROTIA.BackupDbAdapter.Adapters;

namespace SolmeRen.Controls
{
  /// <summary>
  /// Interaction logic for UnprotectableFileDialog.xaml
  /// </summary>
  public partial class UnprotectableFileDialog : Window
  {
    #region constructors

    public UnprotectableFileDialog()
    {
      InitializeComponent();
    }

    #endregion constructors

    #region event handlers

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
      Close();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      Cursor = Cursors.Wait;
      HeaderText.Text = "Retrieving files...";

      ThreadPoolWrapper.QueueWithCatch(() =>
      {
        // This query runs off the UI thread so the window stays responsive. The panel is touched
        // only inside Dispatcher.Invoke, because WPF controls belong to the UI thread.
        IEnumerable<string> files = BackupEngine.Instance.GetPathsNotAbleToBackup();

        Dispatcher.Invoke(() =>
        {
          foreach(string file in files)
            FilesPanel.Children.Add(new TextBlock(new Run(file)));

          HeaderText.Text = "The following files cannot be backed up:";
          Cursor = Cursors.Arrow;
        });
      });
    }

    #endregion event handlers
  }
}
