/*
 * Produces and reverses erasure-coded fragments over a Galois field, and wraps byte arrays in the
 * MemoryStream arrays those methods read and write. Encode takes one byte per source stream at
 * each step, passes it through to the matching output and folds it into erasureCount parity bytes
 * using the cached Vandermonde matrix. Decode inverts a matrix built from the surviving fragment
 * numbers and multiplies each column of bytes by it. Both set up the field tables when
 * GFMathHelper reports they are needed, and both poll a cancellation callback at intervals.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace SOLROTIA.Operations.BaseOperations
{
  public class BaseEncoder
  {
    public static void Encode(int sourceCount, int erasureCount, int inputLength,
                              Stream[] input, Stream[] output,
                              Func<bool> checkCancel, Action perfWait)
    {
      if (GFMathHelper.NeedsInit())
      {
        GFMathHelper.Init();
      }

      var matrix = VandMatrix.GetVMMatrix(sourceCount, erasureCount);

      // Each step consumes one byte from each source stream, so a 4096-byte input with 4 sources
      // runs 1024 steps.
      int nTotal = inputLength / sourceCount;
      for (long n = 0; n < nTotal; n++)
      {
        var row = new int[erasureCount];
        for (int i = 0; i < sourceCount; i++)
        {
          int value = input[i].ReadByte();

          for (int j = 0; j < erasureCount; j++)
          {
            // Parity j accumulates matrix[j][i] times value, using XOR as field addition.
            row[j] = row[j] ^ GFMathHelper.MultOverGF(matrix[j][i], value);
          }

          output[i].WriteByte((byte)value);
        }

        // Every 10240 steps the perf-wait hook runs and cancellation is checked; a cancel returns
        // before this step's parity bytes are written.
        if ((n + 1) % 10240L == 0)
        {
          perfWait();

          if (checkCancel())
          {
            return;
          }
        }

        for (int j = 0; j < erasureCount; j++)
        {
          // Parity outputs come after the sourceCount pass-through outputs, so output needs
          // sourceCount + erasureCount streams.
          output[sourceCount + j].WriteByte((byte)row[j]);
        }
      }
    }

    public static void Decode(int[] fragNums, int inputLength,
                              Stream[] input, Stream[] output,
                              Func<bool> checkCancel)
    {
      if (GFMathHelper.NeedsInit())
      {
        GFMathHelper.Init();
      }

      var invMatrix = VandMatrix.GenerateInverseMatrix(VandMatrix.GenerateVandermondeMatrixOverGF(fragNums));

      int bl = 0;
      // Here inputLength is one fragment's length: each step reads one byte from every input and
      // writes one recovered byte to every output.
      int nTotal = inputLength;
      for (long n = 0; n < nTotal; n++)
      {
        if ((++bl) % 10000 == 0 && checkCancel())
        {
          return;
        }

        var row = new int[fragNums.Length];
        for (int i = 0; i < fragNums.Length; i++)
        {
          int value = input[i].ReadByte();

          for (int j = 0; j < fragNums.Length; j++)
          {
            row[j] = row[j] ^ GFMathHelper.MultOverGF(invMatrix[j][i], value);
          }
        }

        for (int i = 0; i < fragNums.Length; i++)
        {
          output[i].WriteByte((byte)row[i]);
        }
      }
    }

    public static bool IsNValid(long fileLength, int N, int M, int wordSize)
    {
      long l = fileLength;
      // Example: 1000 bytes, N 4, M 2, word size 8 gives 1000 % 4 = 0, 8000 % 8 = 0 and 256 > 6,
      // so the result is true.
      return ((l % (long)N == 0) &&
        ((8 * (l)) % (long)(wordSize) == 0) &&
        Math.Pow(2, wordSize) > N + M);
    }

    public static MemoryStream[] GetMemoryReaders(byte[] data, int fragLength, int sourceCount)
    {
      var readers = new MemoryStream[sourceCount];
      for (int i = 0; i < sourceCount; i++)
      {
        // Reader i covers bytes fragLength*i up to fragLength*(i+1); with fragLength 1024, reader
        // 2 sees bytes 2048 to 3071.
        readers[i] = new MemoryStream(data,
                                      fragLength * i,
                                      fragLength);
      }
      return readers;
    }

    public static MemoryStream[] GetMemoryReaders(List<byte[]> data, int chunkLength, int sourceCount)
    {
      var readers = new MemoryStream[sourceCount];
      for (int i = 0; i < sourceCount; i++)
      {
        readers[i] = new MemoryStream(data[i],
                                      0,
                                      chunkLength);
      }
      return readers;
    }

    public static MemoryStream[] GetMemoryWriters(IList<byte[]> buffers, int sourceCount, int erasureCount)
    {
      var writers = new MemoryStream[sourceCount + erasureCount];
      for (int i = 0; i < sourceCount + erasureCount; i++)
      {
        writers[i] = new MemoryStream(buffers[i]);
      }
      return writers;
    }

    public static MemoryStream[] GetMemoryWriters(byte[] outputBuffer, int outputLength, int fragCount)
    {
      var writers = new MemoryStream[fragCount];
      for (int i = 0; i < fragCount; i++)
      {
        writers[i] = new MemoryStream(outputBuffer);
        // All writers share one buffer, each starting at its equal share: outputLength 3000 and
        // fragCount 3 give offsets 0, 1000 and 2000.
        writers[i].Seek(outputLength / fragCount * i, SeekOrigin.Begin);
      }

      return writers;
    }
  }
}
