/*
 * Wraps content in a jacket and unwraps it again. A jacket is a header holding padding size,
 * encryption type and compression type, zero-filled to Globals.JacketHeaderLength bytes, followed
 * by the content and then padding zero bytes. DonJacket writes this layout from a buffer or a
 * stream; RemoveJacket reads the header, seeks past the fixed header area and copies only the
 * content, using the padding value to find where it ends. Output must start at position 0, because
 * the header length check uses the stream position.
 */
using System;
using System.IO;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.IO;

namespace SOLROTIA.Operations.BaseOperations
{
  public static class BaseJacketizer
  {
    public static int DonJacket(byte[] inBuffer, int inLength, byte[] outBuffer, int padding, EncryptionType encType, CompressionType compType)
    {
      using (MemoryStream jacketStream = new MemoryStream(outBuffer))
      {
        using (var writer = new BinaryWriter(jacketStream))
        {
          AddHeader(padding, encType, compType, jacketStream, writer);
          jacketStream.Write(inBuffer, 0, inLength);
          AddPadding(padding, jacketStream);
          return (int)jacketStream.Position;
        }
      }
    }

    public static void DonJacket(int padding, EncryptionType encType, CompressionType compType, Stream input, Stream output, Func<bool> checkCancel)
    {
      // Disposing the BinaryWriter also closes output, so the caller's stream is closed on return,
      // including after a cancel.
      using (var writer = new BinaryWriter(output))
      {
        AddHeader(padding, encType, compType, output, writer);

        // A cancel after the header or after the copy stops before padding is added, leaving a
        // partial jacket.
        if (null != checkCancel && checkCancel())
        {
          return;
        }

        OperationHelpers.ReadWrite(input, output, checkCancel);
        if (null != checkCancel && checkCancel())
        {
          return;
        }

        AddPadding(padding, output);
      }
    }

    public static void DonJacket(int padding, EncryptionType encType, CompressionType compType, Stream input, Stream output)
    {
      DonJacket(padding, encType, compType, input, output, null);
    }

    public static JacketHeader RemoveJacket(Stream input, Stream output)
    {
      using (var reader = new BinaryReader(input))
      {
        var jacketHeader = ReadHeader(input, reader);
        ExtractContents(input, output, jacketHeader.Padding);

        return jacketHeader;
      }
    }

    public static JacketHeader RemoveJacket(byte[] inputBuffer, int inputLength, byte[] outputBuffer)
    {
      using (MemoryStream inJacketStream = new MemoryStream(inputBuffer, 0, inputLength))
      {
        using (MemoryStream outContentsStream = new MemoryStream(outputBuffer))
        {
          using (var reader = new BinaryReader(inJacketStream))
          {
            return RemoveJacket(inJacketStream, outContentsStream);
          }
        }
      }
    }

    private static void AddHeader(int padding, EncryptionType encType, CompressionType compType, Stream jacketStream, BinaryWriter writer)
    {
      JacketHeader jh = new JacketHeader(padding, encType, compType);
      jh.WriteData(writer);

      // A header that runs past the fixed area throws; a shorter one is followed by zero bytes up
      // to the limit.
      if (jacketStream.Position > Globals.JacketHeaderLength)
      {
        throw new InvalidJacketHeaderException("Header is too long.  Length: " + jacketStream.Position);
      }

      while (jacketStream.Position < Globals.JacketHeaderLength)
      {
        jacketStream.WriteByte(0);
      }
    }

    private static void AddPadding(int padding, Stream jacketStream)
    {
      // Writes padding zero bytes; a padding of 0 adds nothing.
      byte[] paddingBytes = new byte[padding];
      for (int i = 0; i < paddingBytes.Length; i++)
      {
        paddingBytes[i] = 0;
      }
      jacketStream.Write(paddingBytes, 0, paddingBytes.Length);
    }

    private static JacketHeader ReadHeader(Stream jacketStream, BinaryReader reader)
    {
      var jacketHeader = new JacketHeader();
      jacketHeader.Initialize(reader);
      // Seeking to the fixed header length skips the zero fill whatever the serialized header
      // size, so input must be seekable.
      jacketStream.Seek(Globals.JacketHeaderLength, SeekOrigin.Begin);

      return jacketHeader;
    }

    private static void ExtractContents(Stream jacketStream, Stream contentsStream, int paddingLength)
    {
      int bytesRead = 0;
      long totalBytes = 0;
      // Content length is derived from the whole stream length, so input must report Length: a
      // 1000-byte jacket with a 256-byte header area and 24 bytes of padding gives 720.
      long actualContentLength = jacketStream.Length - paddingLength - Globals.JacketHeaderLength;

      using (var chunkData = new ReusableReadWriteBuffer())
      {
        do
        {
          bytesRead = jacketStream.Read(chunkData.Value, 0, chunkData.Value.Length);
          if (bytesRead == 0)
          {
            break;
          }

          totalBytes += bytesRead;

          // When a read runs past the content, only the bytes before the padding are written: with
          // content 720, a 100-byte read bringing the total to 800 gives a difference of 80, so 20
          // bytes go out.
          if (totalBytes > actualContentLength)
          {
            var difference = (int)Math.Abs(actualContentLength - totalBytes);
            contentsStream.Write(chunkData.Value, 0, bytesRead - difference);
            break;
          }
          else
          {
            contentsStream.Write(chunkData.Value, 0, bytesRead);
          }
        }
        while (totalBytes != actualContentLength);
      }
    }
  }
}
