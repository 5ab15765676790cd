/*
 * Decompresses gzip data, either from one byte buffer into another and returning the decompressed
 * length, or from stream to stream with a cancellation callback; both hand the copy loop to
 * OperationHelpers.ReadWrite.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace SOLROTIA.Operations.BaseOperations
{
  public static class BaseCompressor
  {
    public static int Decompress(byte[] inBuffer, int inLength, byte[] outBuffer)
    {
      using (MemoryStream output = new MemoryStream(outBuffer))
      {
        using (MemoryStream input = new MemoryStream(inBuffer, 0, inLength))
        {
          using (Stream decompressStream = new GZipStream(input, CompressionMode.Decompress, true))
          {
            OperationHelpers.ReadWrite(decompressStream, output);
          }
        }

        // The output stream starts at the beginning of outBuffer, so its position after the copy
        // is the number of bytes written.
        return (int)output.Position;
      }
    }

    public static void Decompress(Stream inStream, Stream outStream, Func<bool> checkCancel)
    {
      using (Stream decompressStream = new GZipStream(inStream, CompressionMode.Decompress))
      {
        OperationHelpers.ReadWrite(decompressStream, outStream, checkCancel);
      }
    }
  }
}
