/*
 * Base class for erasure-coding operations. It supplies a helper that flushes and closes arrays of
 * streams once encoding or decoding ends.
 */
using System;
using System.IO;
using SOLROTIA.Common.Threading;

namespace SOLROTIA.Operations
{
    /// <summary>
    /// FileErasureBase
    /// </summary>
    public abstract class FileErasureBase : OperationBase
    {
        /// <summary>
        /// __top
        /// </summary>
        protected static readonly int top = (int) Math.Pow(2, 8);

        /// <summary>
        /// Passes the canceller to OperationBase, which drives DoOperationWork and the cleanup
        /// calls.
        /// </summary>
        public FileErasureBase(OperationCanceller oc) : base(oc)
        {
        }

        /// <summary>
        /// Closes the files.
        /// </summary>
        /// <param name="writers">The writers.</param>
        protected void CloseFiles(Stream[] writers)
        {
            // Null entries are skipped because stream arrays can be left partly filled when their
            // generation loop stops early on cancel.
            foreach (var item in writers)
            {
                if (item != null)
                {
                    item.Flush();
                    item.Close();
                    item.Dispose();
                }
            }
        }
    }
}
