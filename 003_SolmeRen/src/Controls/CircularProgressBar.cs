using System.Windows.Controls;

namespace SolmeRen.Controls
{
    /// <summary>
    /// The busy indicator shown while the client waits on the service or the restore engine: a
    /// progress bar that runs without a known end.
    /// </summary>
    public class CircularProgressBar : ProgressBar
    {
        public CircularProgressBar()
        {
            IsIndeterminate = true;
            Width = 100;
            Height = 10;
        }
    }
}
