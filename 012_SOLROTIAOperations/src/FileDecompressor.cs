/*
 * Decompresses a file in place through OperationBase's DoWork cycle. DoOperationWork writes the
 * decompressed bytes to a sibling file ending in ".using". On success, SuccessCleanUp deletes the
 * original and renames the ".using" file to the original name. On cancel or error, only the
 * ".using" file is deleted, so the source file stays intact.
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
    /// <summary>
    /// FileDecompressor
    /// </summary>
    public class FileDecompressor : OperationBase
    {
        private readonly string SourceFile = "";

        /// <summary>
        /// Initializes a new instance of the <see cref="FileDecompressor" /> class.
        /// </summary>
        /// <param name="sourceFile">The source file.</param>
        /// <param name="oc">The OC.</param>
        public FileDecompressor(string sourceFile,OperationCanceller oc) : base(oc)
        {
            SourceFile = sourceFile;
        }

        /// <summary>
        /// Does the operation work.
        /// </summary>
        protected override void DoOperationWork()
        {
            // Creating the output truncates any ".using" file left over from an earlier run.
            using (Stream inputStream = OpenForReading(SourceFile))
            using (Stream outputStream = CreateFile(SourceFile + ".using"))
            {
                // Cancel is re-read on each poll, and reading it true also marks the result as
                // cancelled.
                BaseCompressor.Decompress(inputStream, outputStream,()=>Cancel);
            }
        }

        /// <summary>
        /// Successes the clean up.
        /// </summary>
        protected override void SuccessCleanUp()
        {
            // The first attempt plus up to 3 retries makes 4 attempts. The failures push retry to
            // 1, 2 and 3, and the fourth failure is rethrown. No delay is made between attempts.
            var retries = 3;
            var retry = 0;
            bool done;
            do
            {
                try
                {
                    // The original must be removed first, because File.Move onto an existing name
                    // fails.
                    if (File.Exists(SourceFile))
                        File.Delete(SourceFile);
                    File.Move(SourceFile + ".using", SourceFile);
                    done = true;
                }
                catch (Exception ex)
                {
                    done = false;
                    if (retry < retries)
                    {
                        retry++;
                    }
                    else
                    {
                        throw ex;
                    }
                }
            } while (!done);
        }

        /// <summary>
        /// Cancels the clean up.
        /// </summary>
        protected override void CancelCleanUp()
        {
            // Leaves the source file untouched and discards only the partial output.
            if (File.Exists(SourceFile + ".using"))
                File.Delete(SourceFile + ".using");
        }

        /// <summary>
        /// Errors the clean up.
        /// </summary>
        protected override void ErrorCleanUp()
        {
            if (File.Exists(SourceFile + ".using"))
                File.Delete(SourceFile + ".using");
        }
    }
}
