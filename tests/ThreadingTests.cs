using System;
using System.Threading;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.Common.ScheduledTasks;
using SOLROTIA.Common.Threading;
using Xunit;

namespace SOLROTIA.Tests
{
    public class ThreadingTests
    {
        private class CorruptingWorker : WorkerThread
        {
            public int StartupRuns;
            public int Runs;

            public CorruptingWorker() : base("Corrupting worker") { }

            protected override void DoStartupWork() { StartupRuns++; }

            protected override void DoWork()
            {
                Runs++;
                throw new CorruptClientDatabaseException(typeof(string));
            }
        }

        [Fact]
        public void WorkerRaisesCorruptDatabaseAndStopsWhenCancelled()
        {
            TestLog.Ensure();
            var worker = new CorruptingWorker();
            var raised = new ManualResetEvent(false);
            Type corruptType = null;
            worker.OnCorruptClientDatabase += (s, e) => { corruptType = e.DatabaseType; raised.Set(); };

            worker.Start();
            Assert.True(raised.WaitOne(5000));
            worker.Stop();

            Assert.Equal(typeof(string), corruptType);
            Assert.Equal(1, worker.StartupRuns);
            Assert.Equal(1, worker.Runs);
            Assert.True(worker.IsCancellationPending);
        }

        private class CountingTask : ScheduledTask
        {
            public DateTime NextRun;
            public int Runs;
            public bool Throw;

            public CountingTask(OperationCanceller oc) : base(oc) { }

            public override string Name { get { return "CountingTask"; } }

            public override DateTime GetNextRun() { return NextRun; }

            public override bool Run()
            {
                Runs++;
                NextRun = DateTime.MaxValue;
                if (Throw) throw new InvalidOperationException("task failed");
                Canceller.CancelAsync();
                return true;
            }
        }

        [Fact]
        public void AdministratorRunsOnlyDueTasksUntilCancelled()
        {
            TestLog.Ensure();
            var oc = new OperationCanceller();
            var failing = new CountingTask(oc) { NextRun = DateTime.MinValue, Throw = true };
            var due = new CountingTask(oc) { NextRun = DateTime.MinValue };
            var notDue = new CountingTask(oc) { NextRun = DateTime.MaxValue };
            var admin = new TaskAdministrator(oc, true);
            admin.AddTask(failing);
            admin.AddTask(due);
            admin.AddTask(notDue);

            admin.RunTasksInfinite();

            Assert.Equal(1, failing.Runs);
            Assert.Equal(1, due.Runs);
            Assert.Equal(0, notDue.Runs);
        }
    }
}
