/*
 * Copies one stream into another through a pooled buffer until Read returns 0. One overload can be
 * cancelled, and the other returns the byte count.
 */
using System;
using System.IO;

namespace SOLROTIA.Operations.BaseOperations
{
    public static class OperationHelpers
    {
        /// <summary>
        /// Cancellation is checked after each write, so at least one chunk is copied. A null
        /// checkCancel means the copy runs to the end.
        /// </summary>
        public static void ReadWrite(Stream readStream, Stream writeStream, Func<bool> checkCancel)
        {
            int actualRead = 0;
            using (var rwb = new ReusableReadWriteBuffer())
            {
                while ((actualRead = readStream.Read(rwb.Value, 0, rwb.Value.Length)) > 0)
                {
                    writeStream.Write(rwb.Value, 0, actualRead);
                    if (checkCancel != null && checkCancel())
                        break;
                }
            }
        }

        /// <summary>
        /// This overload cannot be cancelled, and it returns the total number of bytes copied as an
        /// int.
        /// </summary>
        public static int ReadWrite(Stream readStream, Stream writeStream)
        {
            int actualRead = 0;
            int totalRead = 0;
            using (var rwb = new ReusableReadWriteBuffer())
            {
                while ((actualRead = readStream.Read(rwb.Value, 0, rwb.Value.Length)) > 0)
                {
                    writeStream.Write(rwb.Value, 0, actualRead);
                    totalRead += actualRead;
                }

                return totalRead;
            }
        }
    }
} // End namespace
