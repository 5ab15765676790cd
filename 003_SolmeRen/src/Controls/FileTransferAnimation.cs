using System;
using System.Windows.Controls;
using System.Windows.Threading;

namespace SolmeRen.Controls
{
    /// <summary>
    /// The arrow between the two computers while files move: a row of arrows that grows and starts
    /// over while the control is visible.
    /// </summary>
    public class FileTransferAnimation : TextBlock
    {
        private readonly DispatcherTimer timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(300) };

        public FileTransferAnimation()
        {
            timer.Tick += (sender, e) => Text = Text.Length >= 10 ? "" : Text + "> ";
            IsVisibleChanged += (sender, e) => timer.IsEnabled = IsVisible;
        }
    }
}
