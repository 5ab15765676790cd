using System.Threading;

namespace SOLROTIA.Common.Threading
{
    public interface IPausable
    {
        bool IsPaused { get; }
        void PauseAsync();
        void Resume();
    }

    /// <summary>
    /// A pause shared by several workers: SetPause makes each CheckWait block until Resume.
    /// </summary>
    public class Pauser
    {
        private readonly ManualResetEvent _running = new ManualResetEvent(true);

        public bool IsPaused
        {
            get { return !_running.WaitOne(0); }
        }

        public void SetPause()
        {
            _running.Reset();
        }

        public void Resume()
        {
            _running.Set();
        }

        /// <summary>
        /// Returns at once unless paused; while paused, blocks until Resume.
        /// </summary>
        public void CheckWait()
        {
            _running.WaitOne();
        }
    }
}
