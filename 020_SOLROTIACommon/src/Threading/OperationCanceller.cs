namespace SOLROTIA.Common.Threading
{
    /// <summary>
    /// A cancel flag shared by an operation and everything it starts. CancelAsync only asks: each
    /// worker reads IsCancellationPending at its own safe points and returns from there.
    /// </summary>
    public class OperationCanceller
    {
        private volatile bool _cancellationPending;

        public bool IsCancellationPending
        {
            get { return _cancellationPending; }
        }

        public void CancelAsync()
        {
            _cancellationPending = true;
        }

        /// <summary>
        /// Clears the flag so the same canceller can run the next operation, as on a Resume.
        /// </summary>
        public void Reset()
        {
            _cancellationPending = false;
        }
    }

    public interface ICancellable
    {
        void CancelAsync();
    }

    /// <summary>
    /// Base of the engine's objects that work under an operation's canceller.
    /// </summary>
    public abstract class CancellableObject
    {
        protected CancellableObject(OperationCanceller canceller)
        {
            Canceller = canceller;
        }

        public OperationCanceller Canceller { get; private set; }

        public virtual bool IsCancellationPending
        {
            get { return Canceller.IsCancellationPending; }
        }
    }
}
