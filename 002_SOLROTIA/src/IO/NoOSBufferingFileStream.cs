/*
 * Wraps a file handle opened with the NoBuffering flag in a Stream, so that transfers through that
 * handle are whole 4096-byte sectors. Writes collect in a sector-aligned backing buffer and go out
 * a full buffer at a time, or straight through when already sector-sized; Flush pads the tail to a
 * sector, writes it, then reopens the file normally to cut the padding off. Reads go straight into
 * the caller's buffer, while Seek loads the sector holding the target and Position rebuilds the
 * logical place from two counters. Each instance is read-only or write-only, chosen at
 * construction.
 */
using System;
using System.IO;
using Microsoft.Win32.SafeHandles;
namespace SOLROTIA.IO
{
    public class NoOSBufferingFileStream : Stream
    {
        public FileStream unbufferedFileStream;
        private bool canWrite;
        private bool canRead;
        private bool isClosed;
        private bool isFlushed;

        /// <summary>
        /// Holds unwritten data in write mode, and in read mode the sectors loaded by Seek; its
        /// length is always a multiple of MinSectorSize.
        /// </summary>
        private byte[] backingBuffer;
        /// <summary>
        /// Write mode: count of bytes waiting in backingBuffer. Read mode: offset of the logical
        /// position inside the data Seek loaded.
        /// </summary>
        private int backingBufferPosition;
        /// <summary>
        /// Read mode only: bytes consumed from the file so far, counted from where the last seek
        /// landed.
        /// </summary>
        private long unbufferedStreamPosition;

        private readonly string FilePath;

        /// <summary>
        /// The supplied buffer becomes the backing buffer and must be a multiple of MinSectorSize;
        /// the file is opened before this is checked.
        /// </summary>
        internal NoOSBufferingFileStream(string path, byte[] buffer, bool readNotWrite)
        {
            this.FilePath = path;

            if (readNotWrite)
            {                
                SafeFileHandle fileHandle = CreateOrOpenFileNoOSBuffering(path, FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read);
                unbufferedFileStream = new FileStream(fileHandle, System.IO.FileAccess.Read, Globals.MinSectorSize);
                canRead = true;
            }
            else
            {
                SafeFileHandle fileHandle = CreateOrOpenFileNoOSBuffering(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
                unbufferedFileStream = new FileStream(fileHandle, System.IO.FileAccess.Write, Globals.MinSectorSize);
                canWrite = true;
            }
            if (buffer.Length % Globals.MinSectorSize != 0)
                throw new ArgumentException("Buffer must be a multiple of the cluster/sector size");
            
            backingBuffer = buffer;
        }

        internal NoOSBufferingFileStream(string path, bool readNotWrite)
        {
            this.FilePath = path;

            this.backingBuffer = new byte[Globals.MinSectorSize];

            if (readNotWrite)
            {
                SafeFileHandle fileHandle = CreateOrOpenFileNoOSBuffering(path, FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read);
                unbufferedFileStream = new FileStream(fileHandle, System.IO.FileAccess.Read, Globals.MinSectorSize);
                canRead = true;
            }
            else
            {
                SafeFileHandle fileHandle = CreateOrOpenFileNoOSBuffering(path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None);
                unbufferedFileStream = new FileStream(fileHandle, System.IO.FileAccess.Write, Globals.MinSectorSize);
                canWrite = true;
            }            
        }

        protected override void Dispose(bool disposing)
        {
            Close();
        }

        /// <summary>
        /// Releases the handle without flushing, so bytes still in the backing buffer are dropped.
        /// </summary>
        public void CloseFast()
        {
            if (unbufferedFileStream != null)
                unbufferedFileStream.Dispose();
            isClosed = true;
        }

        public override void Close()
        {
            if (!isClosed)
            {
                Flush();
                if (unbufferedFileStream != null)
                    unbufferedFileStream.Dispose();
            }

            isClosed = true;
        }

        public override bool CanRead
        {
            get { return (!isClosed && canRead); }
        }

        public override bool CanSeek
        {
            get { return !isClosed; }
        }

        public override bool CanWrite
        {
            get { return (!isClosed && canWrite); }
        }

        /// <summary>
        /// Runs once per batch of writes: Write clears isFlushed and this sets it. It throws when
        /// more bytes lie past the current position than the buffer holds.
        /// </summary>
        public override void Flush()
        {
            if (canWrite && !isFlushed)
            {
                long endOfData = unbufferedFileStream.Position;
                if (unbufferedFileStream.Length - unbufferedFileStream.Position > backingBuffer.Length)
                    throw new Exception("backingStream.Length - backingStream.Position > bufferSize");
                if (backingBufferPosition != 0)
                {
                    // Rounds the buffered count down to a sector and adds one sector, since the
                    // unbuffered handle takes only whole sectors. For 5000 buffered bytes that is
                    // 4096 + 4096 = 8192, and for exactly 4096 it is also 8192.
                    int clusters = (backingBufferPosition - backingBufferPosition % Globals.MinSectorSize) + Globals.MinSectorSize;
                    unbufferedFileStream.Write(backingBuffer, 0, clusters);

                    //dispose -> close -> close handle -> flush -> LengthMadeShort!
                    unbufferedFileStream.Dispose();
                    // The padded write leaves the file too long, so it is reopened through an
                    // ordinary handle, which allows any length. It is then cut back by the padding
                    // (8192 − 5000 = 3192 bytes in the example), leaving the position at the true
                    // end of data.
                    unbufferedFileStream = File.Open(FilePath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
                    unbufferedFileStream.SetLength(unbufferedFileStream.Length - (clusters - backingBufferPosition));
                    unbufferedFileStream.Position = unbufferedFileStream.Length;
                    backingBufferPosition = 0;
                }
                isFlushed = true;
            }
        }

        public override long Length
        {
            get { CheckClosed(); return unbufferedFileStream.Length; }
        }

        public override long Position
        {
            get 
            {
                CheckClosed(); 
                // In write mode the logical position is what reached the file plus what is still
                // buffered.
                if (canWrite)
                    return (unbufferedFileStream.Position + backingBufferPosition);
                if (unbufferedStreamPosition == 0)
                    return 0;
                if (backingBufferPosition == 0)
                    return this.unbufferedStreamPosition;
                // After a Seek, unbufferedStreamPosition lies past the loaded sectors. If that
                // read hit end of file, Seek(5000) on a 6000-byte file read 1904 bytes, giving
                // 6000 − 1904 + 904 = 5000. Otherwise a full buffer was read, and with a 4096-byte
                // buffer the result is 8192 − 4096 + 904 = 5000.
                if (unbufferedStreamPosition > backingBuffer.Length)
                {
                    if (unbufferedStreamPosition == unbufferedFileStream.Length)
                        return unbufferedStreamPosition - unbufferedStreamPosition % backingBuffer.Length + backingBufferPosition;
                    else
                        return unbufferedStreamPosition - backingBuffer.Length + backingBufferPosition;
                }
                // Seek landed inside the file's first buffer, so the offset into it is the
                // position; Seek(100) gives 100.
                return backingBufferPosition; 
            }
            set 
            { 
                CheckClosed();
                // Moves the handle directly. In read mode both counters restart, so the getter
                // reports value until the next read.
                unbufferedFileStream.Position = value;
                if (canRead)
                {
                    unbufferedStreamPosition = value;
                    backingBufferPosition = 0;
                }
                return;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            if (!CanRead)
                throw new InvalidOperationException("Stream is not readable");
            // Reads bypass backingBuffer and land straight in the caller's array, so only offset 0
            // and whole-sector counts such as 4096 or 8192 are accepted.
            if (offset != 0)
                throw new ArgumentException("No support for offset != 0");
            if (count + offset > buffer.Length)
                throw new ArgumentException("count + offset > buffer.Length");
            if (count % Globals.MinSectorSize != 0)
                throw new ArgumentException("count % Globals.MinSectorSize != 0");

            if (unbufferedStreamPosition < unbufferedFileStream.Length)
            {
                int read = this.unbufferedFileStream.Read(buffer, offset, count);
                unbufferedStreamPosition += read;
                return read;
            }
            return 0;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            CheckClosed();
            // Allowed only from the start, only in read mode, and only while no mid-sector offset
            // is held.
            if (origin != SeekOrigin.Begin || this.canWrite || this.canRead && this.backingBufferPosition != 0)
                throw new NotImplementedException("Cannot seek from anywhere but the start, cannot seek when writing, and cannot seek when we've read something already.");
            if (offset == 0L)
            {
                this.Position = 0L;
                return 0L;
            }
            // The offset is rounded down to a sector, one backing buffer is read from there, and
            // the rest is kept as the offset into it: offset 5000 gives sector start 4096 and
            // backingBufferPosition 904.
            long num = offset - offset % (long) Globals.MinSectorSize;
            this.unbufferedStreamPosition = this.unbufferedFileStream.Seek(num, SeekOrigin.Begin);
            this.unbufferedStreamPosition += this.unbufferedFileStream.Read(this.backingBuffer, 0, this.backingBuffer.Length);
            this.backingBufferPosition = (int) (offset - num);
            return this.Position;
        }

        public override void SetLength(long value)
        {
            throw new InvalidOperationException("cannot set length on the unbuffered stream");
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (!CanWrite)
                throw new InvalidOperationException("Stream is not writable");
            if (count + offset > buffer.Length)
                throw new ArgumentException("count + offset > buffer.Length");
            isFlushed = false;
            int countOfBytesWritten = 0;

            // Fast path, used only when nothing is buffered and the data starts at offset 0. A
            // whole-sector count goes straight to the handle, and a count above the buffer size
            // sends its sector-aligned prefix: with a 4096-byte buffer and count 10000, 8192 bytes
            // go directly and 1808 to the loop.
            if ((this.backingBufferPosition == 0) && (offset == 0))
             if (count % Globals.MinSectorSize == 0)
             {
                 unbufferedFileStream.Write(buffer, 0, count);
                 countOfBytesWritten += count;
             }
             else if (count > backingBuffer.Length)
            {
                int count2 = count - (count % Globals.MinSectorSize);
                unbufferedFileStream.Write(buffer, 0, count2);
                countOfBytesWritten += count2;
            }            
            
            int currentByteOffsetInBuffer = offset + countOfBytesWritten;
            // Copies the rest into the backing buffer, writing it out and restarting each time it
            // fills; a partial buffer waits for Flush.
            while (countOfBytesWritten < count)
            {
                int howManyBytesToCopy = Math.Min(backingBuffer.Length - backingBufferPosition, count - countOfBytesWritten);
                System.Buffer.BlockCopy(buffer, currentByteOffsetInBuffer, this.backingBuffer, backingBufferPosition, howManyBytesToCopy);
                backingBufferPosition += howManyBytesToCopy;
                if (backingBufferPosition == backingBuffer.Length)
                {
                    unbufferedFileStream.Write(backingBuffer, 0, backingBuffer.Length);
                    backingBufferPosition = 0;
                }                    
                countOfBytesWritten += howManyBytesToCopy;
                currentByteOffsetInBuffer += howManyBytesToCopy;
            }
        }

        private void CheckClosed()
        {
            if (this.isClosed)
                throw new InvalidOperationException("Stream has been closed or disposed");
        }

        /// <summary>
        /// This file wrapper calls the CreateFile Win32 API function and wraps the resulting file handle in a 
        /// SafeFileHandle instance.
        /// </summary>
        /// <param name="fileName">The path to the file to be opened, created, or one of the other supported devices.</param>
        /// <param name="fileMode">One of the FileMode enumeration values that specifies whether a file is created if one does not exist, and determines whether the contents
        /// of existing files are retained or overwritten.</param>
        /// <param name="fileAccess">A bitwise combination of the enumeration values that specifies the access to the file. You must specify at least one of the GENERIC values to gain access to a file.</param>
        /// <param name="fileShare">The sharing mode of a file. A file can be opened for exclusive access or it can be shared.</param>
        /// <returns>A SafeFileHandle representing the created or opened file or device. If the method fails, the SafeFileHandle follows the conventions of setting IsInvalid to true, and the 
        /// handle value to the Windows defined handle constant of Win32.INVALID_HANDLE_VALUE.</returns>
        internal static SafeFileHandle CreateOrOpenFileNoOSBuffering(string fileName,
                                                                               FileMode fileMode,
                                                                               FileAccess fileAccess,
                                                                               FileShare fileShare)
        {
            SafeFileHandle handle = null;
            // The open runs inside File.ExecuteWithRetry, and the handle is captured from the
            // lambda, so the value from the last attempt is returned. The path gets the \\?\
            // prefix from Path.MakeUnicode first.
            global::SOLROTIA.IO.File.ExecuteWithRetry(fileName, "CreateOrOpenFileUnbuffered",
                () =>
                {
                    // Get a unicode path
                    string unicodePath = Path.MakeUnicode(fileName);

                    // Create or open the File
                    handle = Win32.CreateFile(unicodePath,
                                              fileAccess,
                                              fileShare,
                                              IntPtr.Zero,
                                              fileMode,
                                              FileAttributes.NoBuffering,
                                              IntPtr.Zero);

                    // Check for errors
                    FileSystemError.Handle(handle);
                });
            return handle;
        }        
    }
}
