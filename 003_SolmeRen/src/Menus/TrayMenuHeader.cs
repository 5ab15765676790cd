/*
 * WinForms header for the tray menu that shows a picture and two status lines. RefreshBackupStatus
 * and RefreshRestoreStatus each queue work on the thread pool and post label updates to the
 * control's UI thread with BeginInvoke. If posting throws InvalidOperationException, they wait 100
 * ms and call themselves again until posting succeeds or the control is disposed. Other failures
 * are logged and both labels are cleared.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;
using SolmeRen.Workers;
using SOLROTIA.Common.DataTypes;
using SOLROTIA.Common.Threading;
using SOLROTIA.Logging;
using SOLROTIA.Restore.Status;

namespace SolmeRen.Menus
{
  public class TrayMenuHeader : UserControl
  {
    #region private variables

    private IContainer components;
    private PictureBox pictureBox1;
    private Label fileStatus;
    private Label byteStatus;

    #endregion private variables

    #region constructors

    public TrayMenuHeader()
    {
      InitializeComponent();
    }

    #endregion constructors

    #region public methods

    public void RefreshBackupStatus()
    {
      ThreadPoolWrapper.QueueWithCatch(() =>
      {
        try
        {
          SimpleBackupStats stats = DatabaseProxy.GetStatus();
          string fileStatusText = BackupStatusFormatter.GetStatusByFileString(stats);
          string byteStatusText = BackupStatusFormatter.GetStatusByBytesString(stats);

          // BeginInvoke throws InvalidOperationException until the control has a window handle.
          // Unless the control is disposed, the catch below waits 100 ms and queues the whole
          // refresh again, stats query included.
          BeginInvoke((ThreadStart)(() =>
          {
            // Scanning is checked on the UI thread when the post runs. An active scan therefore
            // replaces the stats just computed and leaves the byte line blank.
            if (BackupFileScanner.Instance.IsScanning)
            {
              fileStatus.Text = "File/Folder scan in progress...";
              byteStatus.Text = string.Empty;
              return;
            }

            fileStatus.Text = fileStatusText;
            byteStatus.Text = byteStatusText;
          }));
        }
        catch (InvalidOperationException)
        {
          if (IsDisposed || Disposing)
            return;

          Thread.Sleep(100);
          // Calling the method again queues a new work item and this one returns, so retries do
          // not nest on one stack.
          RefreshBackupStatus();
        }
        catch (Exception ex)
        {
          LANVADEXLogger.Error((LogKey)102, "Error while getting backup progress: " + ex.Message, ex);

          // This BeginInvoke has no surrounding try, so an exception here leaves the work item and
          // reaches QueueWithCatch.
          BeginInvoke((ThreadStart)(() =>
          {
            fileStatus.Text = string.Empty;
            byteStatus.Text = string.Empty;
          }));
        }
      });
    }

    public void RefreshRestoreStatus()
    {
      ThreadPoolWrapper.QueueWithCatch(() =>
      {
        try
        {
          BeginInvoke((ThreadStart)(() =>
          {
            // CurrentProgress is scaled by 100 and formatted with "##0". For example, 0.456
            // becomes "46% restored".
            fileStatus.Text = string.Format("{0}% restored", (RestoreProgressTracker.CurrentProgress * 100d).ToString("##0"));
            byteStatus.Text = string.Empty;
          }));
        }
        catch (InvalidOperationException)
        {
          if (IsDisposed || Disposing)
            return;

          Thread.Sleep(100);
          RefreshRestoreStatus();
        }
        catch (Exception ex)
        {
          LANVADEXLogger.Error((LogKey)501, "Error while getting restore progress.", ex);

          BeginInvoke((ThreadStart)(() =>
          {
            fileStatus.Text = string.Empty;
            byteStatus.Text = string.Empty;
          }));
        }
      });
    }

    #endregion public methods

    #region designer

    /// <summary>
    /// Once the control is disposed, IsDisposed or Disposing stops the refresh retry loops.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing && components != null)
        components.Dispose();

      base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
      ComponentResourceManager resources = new ComponentResourceManager(typeof(TrayMenuHeader));
      pictureBox1 = new PictureBox();
      fileStatus = new Label();
      byteStatus = new Label();
      ((ISupportInitialize)pictureBox1).BeginInit();
      SuspendLayout();
      //
      // pictureBox1
      //
      pictureBox1.Dock = DockStyle.Top;
      pictureBox1.Image = (Image)resources.GetObject("pictureBox1.Image");
      pictureBox1.Location = new Point(0, 5);
      pictureBox1.Name = "pictureBox1";
      pictureBox1.Size = new Size(207, 29);
      pictureBox1.TabIndex = 0;
      pictureBox1.TabStop = false;
      //
      // fileStatus
      //
      fileStatus.AutoSize = true;
      fileStatus.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Italic, GraphicsUnit.Point, 0);
      fileStatus.Location = new Point(0, 34);
      fileStatus.Name = "fileStatus";
      fileStatus.Size = new Size(89, 13);
      fileStatus.TabIndex = 1;
      fileStatus.Text = "Collecting Stats...";
      //
      // byteStatus
      //
      byteStatus.AutoSize = true;
      byteStatus.Font = new Font("Microsoft Sans Serif", 8.25f, FontStyle.Italic, GraphicsUnit.Point, 0);
      byteStatus.Location = new Point(0, 51);
      byteStatus.Name = "byteStatus";
      byteStatus.Size = new Size(0, 13);
      byteStatus.TabIndex = 2;
      //
      // TrayMenuHeader
      //
      AutoScaleDimensions = new SizeF(6f, 13f);
      AutoScaleMode = AutoScaleMode.Font;
      BackColor = SystemColors.Window;
      Controls.Add(byteStatus);
      Controls.Add(fileStatus);
      Controls.Add(pictureBox1);
      Name = "TrayMenuHeader";
      Padding = new Padding(0, 5, 0, 0);
      Size = new Size(207, 71);
      ((ISupportInitialize)pictureBox1).EndInit();
      ResumeLayout(false);
      PerformLayout();
    }

    #endregion designer
  }
}
