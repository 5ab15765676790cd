/*
 * Window that lists the source paths of files the current restore has not yet rebuilt. On load it
 * queries off the UI thread and, through Dispatcher.Invoke, ends in one of four header states:
 * restore not running, all files restored, a list of pending paths, or a retrieval error. Each
 * state resets the wait cursor.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using SOLROTIA.Common.Threading;
using SOLROTIA.Database.Restore.List;
using SOLROTIA.Logging;
using SOLROTIA.Restore;

namespace SolmeRen.Controls
{
  /// <summary>
  /// Interaction logic for UnrestoredFileDialog.xaml
  /// </summary>
  public partial class UnrestoredFileDialog : Window
  {
    #region constructors

    public UnrestoredFileDialog()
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
        // This is checked before the restore list is read, so when no restore is running the list
        // is never queried.
        if(!RestoreEngine.Instance.InProgress)
        {
          Dispatcher.Invoke(() =>
          {
            HeaderText.Text = "The restore is no longer in progress.";
            Cursor = Cursors.Arrow;
          });

          return;
        }

        try
        {
          var files = RestoreFilesList.GetAllFilesNotRebuilt();

          // Count() may enumerate the sequence, and the foreach below enumerates it again. An
          // empty result shows a message instead of an empty panel.
          if(files.Count() == 0)
          {
            Dispatcher.Invoke(() =>
            {
              HeaderText.Text = "All files are restored.";
              Cursor = Cursors.Arrow;
            });

            return;
          }

          Dispatcher.Invoke(() =>
          {
            foreach(var file in files)
              FilesPanel.Children.Add(new TextBlock(new Run(file.SourcePath)));

            HeaderText.Text = "The following files are not yet restored:";
            Cursor = Cursors.Arrow;
          });
        }
        catch (System.Exception e2)
        {
          // Query errors are logged and reported in the header here, so the wait cursor is reset
          // even on failure.
          LANVADEXLogger.Error((LogKey)1302, string.Format("Error retrieving unrestored files: {0}", e2.Message), e2);

          Dispatcher.Invoke(() =>
          {
            HeaderText.Text = "The unrestored files could not be retrieved.";
            Cursor = Cursors.Arrow;
          });
        }
      });
    }

    #endregion event handlers
  }
}
