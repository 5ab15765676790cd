/*
 * Runs the readiness check for one file GUID and, only when it passes, the full rebuild, returning
 * the rebuilder's result unchanged.
 */
using System;

namespace SOLROTIA.Restore.Workers
{
    class FileCheckerAndRebuilder : RestoreWorker<Guid, FileRebuildResult>
    {
        #region Public Members

        public override Guid WorkItem { get; set; }

        public override FileRebuildResult DoWork()
        {
            FileRebuildChecker checker = new FileRebuildChecker();
            checker.WorkItem = WorkItem;
            FileRebuildCheckerResult checkResult = checker.DoWork();  // do check work

            if (checkResult.ShouldContinue)
            {
                FileRebuilder rebuilder = new FileRebuilder
                {
                    WorkItem = WorkItem
                };
                FileRebuildResult rebuildResult = rebuilder.DoWork();   // do rebuild work
                return rebuildResult;
            }
            // The checker sets FileReadyToBeRebuilt only when it returns true, so this record is
            // null here.
            return new FileRebuildResult
            {
                ShouldContinue = false,
                RebuiltFileRecord = checkResult.FileReadyToBeRebuilt
            };
        }
        
        #endregion
 }
}
