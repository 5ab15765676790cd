/*
 * Supplies the streams a backup step reads a file from and writes compressed output to. Files of
 * 10485760 bytes or more go through disk. GetContentsStream copies them once to the bookkeeper's
 * ContentsFile and reads that copy, and GetCompressionStream creates ContentsFile plus ".comp".
 * Smaller files are read whole into a buffer from ResuableChunkBuffer, and the compression stream
 * wraps a buffer of the same kind.
 */
using System;
using System.Linq;
using SOLROTIA.Operations;
using SOLROTIA.Common.Threading;
using SOLROTIA.IO;

namespace SOLROTIA.Backup
{
    /// <summary>
    /// Concapsulates logic used to grab data from the file sources and other operations.  Large files are
    /// routed through the temp folder.
    /// </summary>
    class WorkingStreamFactory
    {
        public static WorkingStreamWrapper GetContentsStream(BackupBookkeeper bookkeeper, OperationCanceller canceller)
        {
            if (bookkeeper.FileInfo.Length >= 10485760L)
            {
                // An existing contents file is reused as is. The copy is made only when it is
                // missing, and it stops when the canceller reports cancellation.
                if (!File.Exists(bookkeeper.ContentsFile))
                    FileCopier.CopyFile(bookkeeper.FileInfo.FullName, bookkeeper.ContentsFile, () => canceller.IsCancellationPending);
                return new WorkingStreamWrapper(File.OpenRead(bookkeeper.ContentsFile));
            }
            var buffer = ResuableChunkBuffer.Get();
            using (var workingStream = File.OpenReadNB(bookkeeper.FileInfo.FullName))
            {
                // A single Read must return the whole file: a 4000-byte file must read 4000 bytes,
                // or the method throws rather than wrap partial data.
                int readCount = workingStream.Read(buffer, 0, buffer.Length);

                if (readCount != workingStream.Length)
                    throw new InvalidOperationException("Did not read the whole file during acquire.");
                return new WorkingStreamWrapper(buffer, readCount);
            }
        }
        public static WorkingStreamWrapper GetCompressionStream(BackupBookkeeper bookkeeper)
        {
            if (bookkeeper.FileInfo.Length >= 10485760L)
                return new WorkingStreamWrapper(File.Open(bookkeeper.ContentsFile + ".comp", FileMode.Create));
            var buffer = ResuableChunkBuffer.Get();
            // The wrapper is given the full buffer length rather than a byte count, unlike the
            // read case above.
            return new WorkingStreamWrapper(buffer, buffer.Length);
        }

    }
}
