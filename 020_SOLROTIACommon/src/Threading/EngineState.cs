using System.Threading;

namespace SOLROTIA.Common.Threading
{
    /// <summary>
    /// Lets a long job say how much it wants to be throttled; PerfWait asks it for the wait.
    /// </summary>
    public interface IPerfController
    {
        int GetAlteredPerfWait(int currentWait);

        string DebugName { get; }
    }

    /// <summary>
    /// State shared by the engine's workers, and the waits they throttle and idle with. Every
    /// wait returns early once its canceller is cancelled, and a Thread.Interrupt ends it with a
    /// ThreadInterruptedException.
    /// </summary>
    public class EngineState
    {
        private const int WaitSliceMilliseconds = 100;

        private static readonly EngineState _instance = new EngineState();

        private EngineState()
        {
            // No feature is allowed until the account status has been read.
            CurrentFeatureStatus = new ClientFeatureStatus(false, false, false);
        }

        public static EngineState Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// Set from the account status (AccountStatusRuleEngine.GetFeatures).
        /// </summary>
        public ClientFeatureStatus CurrentFeatureStatus { get; set; }

        /// <summary>
        /// Set while the engine shuts down; database opens refuse to start then.
        /// </summary>
        public bool RestoreCancel { get; set; }

        /// <summary>
        /// The pause a job takes between steps so it does not hog the machine; longer on a weaker
        /// machine.
        /// </summary>
        public static void PerfWait(int milliseconds, string debugName, OperationCanceller canceller)
        {
            WorkWait((int)(milliseconds * Computer.LocalMachine.PerfMultiplier), canceller);
        }

        public static void PerfWait(int milliseconds, IPerfController controller, OperationCanceller canceller)
        {
            PerfWait(controller.GetAlteredPerfWait(milliseconds), controller.DebugName, canceller);
        }

        public static void PerfWait(EngineAreaIndex area, string debugName, OperationCanceller canceller)
        {
            PerfWait((int)area, debugName, canceller);
        }

        /// <summary>
        /// Gives way to the user's own work before the next step of a long job.
        /// </summary>
        public static void CheckUserActivity()
        {
            Thread.Yield();
        }

        /// <summary>
        /// Waits up to the given time, in slices, and returns as soon as the canceller (if any) is
        /// cancelled or the thread is interrupted (a stopping worker wakes its thread that way).
        /// </summary>
        public static void WorkWait(int milliseconds, OperationCanceller canceller)
        {
            try
            {
                for (int waited = 0; waited < milliseconds; waited += WaitSliceMilliseconds)
                {
                    if (canceller != null && canceller.IsCancellationPending)
                    {
                        return;
                    }
                    Thread.Sleep(System.Math.Min(WaitSliceMilliseconds, milliseconds - waited));
                }
            }
            catch (ThreadInterruptedException)
            {
            }
        }

        public static void WorkWaitSeconds(int seconds, OperationCanceller canceller)
        {
            WorkWait(seconds * 1000, canceller);
        }

        public static void WorkWaitMinutes(int minutes, OperationCanceller canceller = null)
        {
            WorkWait(minutes * 60 * 1000, canceller);
        }

        public static void Sleep(int milliseconds, OperationCanceller canceller = null)
        {
            WorkWait(milliseconds, canceller);
        }
    }
}
