using System;
using SOLROTIA.Common;
using SOLROTIA.Common.PersistedStore;
using SOLROTIA.Common.ScheduledTasks;
using SOLROTIA.Common.Threading;
using SOLROTIA.Config;
using SOLROTIA.Maintenance.FileDecay;
using SOLROTIA.Shared;

namespace SOLROTIA.Maintenance.ScheduledTasks
{
    /// <summary>
    /// Systematically cycles through all files in the database and recalculate the reliability rating. 
    /// 
    /// Start by setting the current timestamp as the start timestamp. The calculation algorithm will operate on only the 
    /// files not updated since the start timestamp. This ensures that even as the thread pauses and restarts, work is 
    /// not repeated and no work is missed.
    /// When the calc is complete update the timestamp of LastFileDecayCalc so we'll have a reference to know when the 
    /// last calc completed.
    /// </summary>
    public class CalcReliabilityRating : ScheduledTask
    {
        private readonly ReliabilityRatingCalculator _calculator;

        public override string Name
        {
            get { return "CalcReliabilityRating"; }
        }

        public CalcReliabilityRating(OperationCanceller oc) 
            : base(oc)
        {
            _calculator = new ReliabilityRatingCalculator(oc);   
        }

        public override DateTime GetNextRun()
        {
            // The next run is due one FileDecayInterval after the last completed calculation.
            return CurrentStore.Instance.LastFileDecayCalc.Add(Globals.FileDecayInterval);
        }

        public override bool Run()
        {
            _calculator.CalcDecayForAllProtectedFiles();
            
            // The timestamp advances only when the pass was not cancelled, so an interrupted pass
            // stays due. Run returns true either way.
            if (!IsCancellationPending)
                CurrentStore.Instance.LastFileDecayCalc = DateTime.Now;

            return true;
        }
    }
}
