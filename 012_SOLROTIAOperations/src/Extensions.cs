/*
 * Flushes, closes and disposes each stream in a sequence, skipping null entries.
 */
using System.Collections.Generic;
using System.IO;

namespace SOLROTIA.Operations
{
    public static class Extensions
    {
        /// <summary>
        /// Closes the specified streams.
        /// </summary>
        /// <param name="streams">The streams.</param>
        public static void Close(this IEnumerable<Stream> streams)
        {
            foreach (Stream item in streams)
            {
                if (item != null)
                {
                    // Flushing first pushes buffered bytes to the underlying store before Close.
                    item.Flush();
                    item.Close();
                    item.Dispose();
                }
            }
        }
    }
}
