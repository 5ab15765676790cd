/*
 * A write-only stream that writes the jacket layout as data passes through it. The first Write,
 * while the output is still at position 0, writes the header zero-filled to 256 bytes; after that,
 * bytes go straight to the output stream. Padding zero bytes are appended once, by the first Flush
 * or by Close. Closing also closes the BinaryWriter and, with it, the output stream.
 */
using System;
using System.IO;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.IO;

namespace SOLROTIA.Operations.Streams
{
  public class JacketizerStream : Stream
  {
    private readonly Stream OutputStream;
    private readonly int Padding;
    private readonly EncryptionType EncType;
    private readonly CompressionType CompType;
    private readonly BinaryWriter OutputWriter;
    /// <summary>
    /// These flags stop padding and closing from happening twice when Dispose, Close and Flush are
    /// all called.
    /// </summary>
    private bool isFlushed;
    private bool isClosed;

    public JacketizerStream(Stream outputStream, int padding, EncryptionType encType, CompressionType compType)
    {
      OutputStream = outputStream;
      Padding = padding;
      EncType = encType;
      CompType = compType;
      OutputWriter = new BinaryWriter(outputStream);
    }

    protected override void Dispose(bool disposing)
    {
      Close();
    }

    public override void Close()
    {
      if (!isClosed)
      {
        Flush();
        OutputWriter.Close();
        isClosed = true;
      }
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
    /// Padding goes out at the first Flush, so Flush must not be called before the last Write.
    /// </summary>
    public override void Flush()
    {
      if (!isFlushed)
      {
        AddPadding(Padding, OutputStream);
        isFlushed = true;
      }
    }

    public override long Length
    {
      get { return OutputStream.Length; }
    }

    public override long Position
    {
      get
      {
        return OutputStream.Position;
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
      OutputStream.SetLength(value);
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
      // The header depends on position 0, so the output must be empty and at its start; if nothing
      // is ever written, Close emits the padding without a header.
      if (OutputStream.Position == 0)
      {
        AddHeader(Padding, EncType, CompType, OutputStream, OutputWriter);
      }

      OutputStream.Write(buffer, offset, count);
    }

    private static void AddHeader(int padding, EncryptionType encType, CompressionType compType, Stream outputStream, BinaryWriter writer)
    {
      JacketHeader jh = new JacketHeader(padding, encType, compType);
      jh.WriteData(writer);

      // A serialized header longer than 256 bytes throws; a shorter one is zero-filled to exactly
      // 256.
      if (outputStream.Position > 256)
      {
        throw new InvalidJacketHeaderException("Header is too long.  Length: " + outputStream.Position);
      }

      while (outputStream.Position < 256)
      {
        outputStream.WriteByte(0);
      }
    }

    private static void AddPadding(int padding, Stream jacketStream)
    {
      byte[] paddingBytes = new byte[padding];
      for (int i = 0; i < paddingBytes.Length; i++)
      {
        paddingBytes[i] = 0;
      }
      jacketStream.Write(paddingBytes, 0, paddingBytes.Length);
    }
  }
}
