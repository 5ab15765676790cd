/*
 * Copies one file to another through OperationHelpers.ReadWrite, using the SOLROTIA.IO open
 * helpers.
 */
using System;
using System.IO;
using SOLROTIA.Common.Threading;
using SOLROTIA.IO;
using SOLROTIA.Logging;
using SOLROTIA.Operations.BaseOperations;
using File = SOLROTIA.IO.File;

namespace SOLROTIA.Operations
{
    public class FileCopier
    {
        public static void CopyFile(string sourceFile, string destFile, Func<bool> checkCancel)
        {
            using (Stream readStream = File.OpenReadNB(sourceFile))
            using (Stream writeStream = File.OpenForLargeWritesNB(destFile))
            {
                // Both streams are disposed when the copy ends, even on cancel, so a cancelled
                // copy leaves a partial destination file.
                OperationHelpers.ReadWrite(readStream, writeStream, checkCancel);
            }
        }
    }
}
