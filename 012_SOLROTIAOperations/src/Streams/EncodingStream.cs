/*
 * Collects written bytes in a caller-supplied buffer, ChunkLength bytes at a time. A full chunk is
 * split into SourceCount equal fragments, erasure-encoded by BaseEncoder into the streams
 * IFragHandler supplies for that chunk ID, and then reported to the handler as complete. The
 * stream is write-only and unseekable. A shared OperationCanceller is checked before encoding and
 * again before reporting, and a cancel stops the chunk ID from advancing. ChunkEncodedEventArgs
 * pairs a chunk ID with a list of fragment names.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SOLROTIA.Common.Threading;
using SOLROTIA.IO;
using SOLROTIA.Operations.BaseOperations;

namespace SOLROTIA.Operations.Streams
{
  public class EncodingStream : Stream
  {
    private readonly IFragHandler OutputFactory;
    private readonly int SourceCount;
    private readonly int ErasureCount;
    private readonly int ChunkLength;
    private int CurrentChunkOffset;
    private int CurrentChunkID;
    private byte[] EncodingBuffer;
    private readonly OperationCanceller Canceller;
    private readonly Action PerfWait;

    public EncodingStream(int sourceCount, int erasureCount, int chunkLength, IFragHandler streamFactory,
                          byte[] encodingBuffer, OperationCanceller canceller, Action perfWait)
    {
      if (encodingBuffer == null)
      {
        throw new NullReferenceException("Encoding buffer cannot be null");
      }

      if (streamFactory == null)
      {
        throw new NullReferenceException("IFragStreamFactory cannot be null");
      }

      // The buffer must hold a whole chunk; it may be larger, but only the first ChunkLength bytes
      // are used.
      if (encodingBuffer.Length < chunkLength)
      {
        throw new ArgumentOutOfRangeException("encodingBuffer.Length < chunkLength");
      }

      EncodingBuffer = encodingBuffer;
      SourceCount = sourceCount;
      ErasureCount = erasureCount;
      ChunkLength = chunkLength;
      OutputFactory = streamFactory;
      Canceller = canceller;
      PerfWait = perfWait;
    }

    public override bool CanRead
    {
      get { return false; }
    }

    public override bool CanSeek
    {
      get { return false; }
    }

    public override bool CanWrite
    {
      get { return true; }
    }

    /// <summary>
    /// Disposing does nothing, so a partly filled last chunk is not encoded here and the handler's
    /// streams are left untouched.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
    }

    public override long Length
    {
      get { throw new NotSupportedException(); }
    }

    public override long Position
    {
      get
      {
        // Counts the bytes accepted so far: chunk 2 with 100 buffered bytes and ChunkLength 4096
        // gives 8292.
        return CurrentChunkOffset + (CurrentChunkID * ChunkLength);
      }
      set
      {
        throw new NotSupportedException();
      }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
      throw new NotSupportedException();
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
      throw new NotSupportedException();
    }

    public override void SetLength(long value)
    {
      throw new NotSupportedException();
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
      // Only offset 0 is accepted, because the copies below always start at index 0 of buffer.
      if (offset != 0)
      {
        throw new ArgumentException("Offset must be 0 in an encoding stream");
      }

      if (count > buffer.Length)
      {
        throw new ArgumentException("count > buffer.Length in an encoding stream");
      }

      int remainderInBuffer = ChunkLength - CurrentChunkOffset;
      int chunkBytes = Math.Min(count, remainderInBuffer);

      Buffer.BlockCopy(buffer, 0, EncodingBuffer, CurrentChunkOffset, chunkBytes);
      CurrentChunkOffset += chunkBytes;
      if (CurrentChunkOffset == ChunkLength)
      {
        if (!Canceller.IsCancellationPending)
        {
          EncodeChunkBuffer();
        }

        // On cancellation the full chunk is not reported, and neither the chunk ID nor the offset
        // changes.
        if (!Canceller.IsCancellationPending)
        {
          OutputFactory.HandleCompleteFrags(CurrentChunkID);
          // Example: ChunkLength 4096, offset 4000 and count 200 copy 96 bytes, encode and report
          // the chunk, then move the remaining 104 bytes to the buffer start, leaving offset 104
          // on the next chunk ID.
          Buffer.BlockCopy(buffer, chunkBytes, EncodingBuffer, 0, count - chunkBytes);
          CurrentChunkID++;
          CurrentChunkOffset = count - chunkBytes;
        }
      }
    }

    private void EncodeChunkBuffer()
    {
      Stream[] inputStreams = null;
      NoOSBufferingFileStream[] descrambledWriteStreams = null;

      try
      {
        // get memory streams to feed to the encoder
        int fragLength = ChunkLength / SourceCount;
                
        // Each reader covers one fragLength slice of the buffer; ChunkLength 4096 with 4 sources
        // gives four 1024-byte slices, and Encode likewise runs 4096 / 4 steps.
        inputStreams = BaseEncoder.GetMemoryReaders(
                                                       EncodingBuffer,
                                                       fragLength,
                                                       SourceCount);

        // get the destination streams for the encoder
        descrambledWriteStreams = OutputFactory.GetFragStreams(CurrentChunkID);

        // do the encode
        BaseEncoder.Encode(
                                SourceCount, ErasureCount, ChunkLength,
                                inputStreams, descrambledWriteStreams,
                                () => Canceller.IsCancellationPending,
                                PerfWait);
      }
      finally
      {
        if (inputStreams != null)
        {
          foreach (var inputStream in inputStreams)
          {
            if (inputStream != null)
            {
              inputStream.Dispose();
            }
          }
        }

        // After a cancel, the output streams are closed with CloseFast instead of being disposed.
        if (Canceller.IsCancellationPending)
        {
          if (descrambledWriteStreams != null)
          {
            foreach (var stream in descrambledWriteStreams)
            {
              if (null != stream)
              {
                stream.CloseFast();
              }
            }
          }
        }
        else
        {
          if (descrambledWriteStreams != null)
          {
            foreach (var stream in descrambledWriteStreams)
            {
              if (null != stream)
              {
                stream.Dispose();
              }
            }
          }
        }
      }
    }

    /// <summary>
    /// Sets the shared canceller, which both Write and the encoder poll.
    /// </summary>
    public void CancelAsync()
    {
      Canceller.CancelAsync();
    }

    public override void Flush()
    {
      throw new NotSupportedException();
    }
  }

  public class ChunkEncodedEventArgs : EventArgs
  {
    public readonly List<string> EncodedFrags;
    public readonly int ChunkID;

    public ChunkEncodedEventArgs(List<string> encodedFrags, int chunkID)
    {
      ChunkID = chunkID;
      EncodedFrags = encodedFrags;
    }
  }
}
