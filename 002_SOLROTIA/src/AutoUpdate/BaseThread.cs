using System;
using System.Threading;
using System.Timers;

namespace SOLROTIA.AutoUpdate
{
    // ********************************************
    public abstract class BaseThread
    {
        /// <summary>
        /// Called over and over on the worker thread until Cancel is set, so each call must return
        /// or sleep interruptibly for a shutdown to be seen.
        /// </summary>
        protected abstract void Work(object sender);
        protected System.Timers.Timer StartTimer { get; set; }
        protected bool Cancel { get; set; }
        public string Name
        {
            get { return Thread.Name; }
            set { Thread.Name = value; }
        }

        protected System.Threading.Thread Thread { get; set; }

        public int ThreadId
        {
            get { return Thread.ManagedThreadId; }
        }

        public ThreadPriority Priority
        {
            get { return Thread.Priority; }
            set { Thread.Priority = value; }
        }

        public bool IsAlive
        {
            get { return Thread.IsAlive; }
        }

        /// <summary>
        /// The thread is created here but not started; Start defers it through a timer.
        /// </summary>
        public BaseThread(string name)
        {
            Thread = new Thread(Run);
            Thread.Name = name;
        }

        // ************************************************
        public virtual void Start()
        {
            StartTimer = new System.Timers.Timer();
            StartTimer.Elapsed += new ElapsedEventHandler(this.DelayedStart);
            // 15,000 ms, so the first Work call comes 15 seconds after Start.
            StartTimer.Interval = 15000;
            StartTimer.Start();
        }
        // *********************

        // ------------------------
        public void InitiateShutdown()
        {
            // Flagged even before the delayed start, so DelayedStart then leaves the thread unstarted;
            // only a running thread is woken.
            Cancel = true;
            if (!IsAlive) return;
            // Wakes the thread from a sleep so it sees Cancel without waiting out the interval.
            Interrupt();
        }
        // ------------------------

        // ------------------------
        public void Kill()
        {
            Interrupt();
            // Gives the current Work call 10 seconds to finish, then aborts the thread.
            if (!JoinSeconds(10)) Abort();
        }
        // ------------------------

        // ------------------------
        public void Abort()
        {
            Thread.Abort();
        }
        // ------------------------

        // ------------------------
        public void Interrupt()
        {
            Thread.Interrupt();
        }
        // ------------------------

        // ------------------------
        public bool Join()
        {
            // -1 ms becomes an infinite wait in Thread.Join.
            return Join(-1);
        }
        // ------------------------

        // ------------------------
        public bool JoinSeconds(int seconds)
        {
            return Join(seconds * 1000);
        }
        // ------------------------

        // ------------------------
        public bool Join(int millisecondsTimeout)
        {
            TimeSpan ts = TimeSpan.FromMilliseconds(millisecondsTimeout);
            return Join(ts);
        }

        public bool Join(TimeSpan timeout)
        {
            // An unstarted or finished thread counts as joined.
            if (!IsAlive) return true;
            return this.Thread.Join(timeout);
        }

        // ------------------------
        private void Run()
        {
            while (!Cancel) Work(this);
        }
        // ------------------------

        // *********************
        protected void DelayedStart(object sender, ElapsedEventArgs e)
        {
            // A shutdown requested before the delay ends leaves the thread unstarted.
            if (Cancel)
                return;
            // Stopped before Start, since starting the same thread a second time throws.
            StartTimer.Stop();
            Thread.Start();
        }
    }
}
