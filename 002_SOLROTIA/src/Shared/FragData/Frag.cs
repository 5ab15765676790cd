using System;
using System.IO;

using SOLROTIA.Shared.Exceptions;
using SOLROTIA.IO;
using SOLROTIA.IO.Persistence;

namespace SOLROTIA.Shared.FragData
{
  /// <summary>
  /// Backup archives are comprised of "frags" of information.  Each
  /// frag is a discrete piece of a person's total backup archive,
  /// that can be independently validated and processed.
  /// </summary>
  public class Frag : IPersistedObject
  {
    public Frag()
    { }

    public Frag(FragDescription description, byte[] data)
    {
      Description = description;
      Data = data;
    }

    public Frag(BinaryReader reader)
    {
      Initialize(reader);
    }

    public FragDescription Description { get; set; }
    public byte[] Data { get; set; }

    /// <summary>
    /// Layout is the description, then a 4-byte length, then the data. Only the first length bytes
    /// of data are written, so a larger buffer may be passed in. For example, 300 bytes with length
    /// 200 write 200 data bytes after the length.
    /// </summary>
    public static void WriteData(BinaryWriter writer, FragDescription description, byte[] data, int length)
    {
      description.WriteData(writer);
      writer.Write(length);
      writer.BaseStream.Write(data, 0, length);
    }

    /// <summary>
    /// Recreate a frag from an array of bytes.
    /// </summary>
    /// <param name="objectBytes">input array of bytes.</param>
    public void Initialize(byte[] objectBytes)
    {
      using (Stream stream = new MemoryStream(objectBytes))
      {
        using (BinaryReader reader = new BinaryReader(stream))
        {
          this.Initialize(reader);
        }
      }
    }

    public void Initialize(BinaryReader reader)
    {
      try
      {
        // Errors from the pool are rewrapped, so a reader of bad input sees only
        // InvalidFragDataException.
        Description = FragDescriptionPool.Get(reader);
      }
      catch (ArgumentException argEx)
      {
        throw new InvalidFragDataException(argEx.Message);
      }
      catch (IOException ioEx)
      {
        throw new InvalidFragDataException(ioEx.Message);
      }

      // The length must be positive and fit in the bytes that remain. For example, at position 24
      // of a 100-byte stream, lengths 1 to 76 pass. The reported position points back at the
      // length field itself.
      int dataLength = reader.ReadInt32();
      if (dataLength <= 0 || dataLength > reader.BaseStream.Length - reader.BaseStream.Position)
      {
        throw new InvalidFragDataException(reader.BaseStream.Position - sizeof(int),
          string.Format("Frag length = {0:#,##0}, reader position = {1:#,##0}, reader length = {2:#,##0}.  This usually happens after a hard crash or shutdown.", dataLength, reader.BaseStream.Position - sizeof(int), reader.BaseStream.Length));
      }
      Data = reader.ReadBytes(dataLength);
    }

    public void WriteData(BinaryWriter writer)
    {
      // Data must be set. The whole array is written.
      Frag.WriteData(writer, Description, Data, Data.Length);
    }

    public byte[] GetObjectBytes()
    {
      using (Stream stream = new MemoryStream())
      {
        using (BinaryWriter writer = new BinaryWriter(stream))
        {
          this.WriteData(writer);
          return ((MemoryStream)stream).ToArray();
        }
      }
    }

    /// <summary>
    /// Saves the data contained within a frag to a specified
    /// directory.
    /// </summary>
    /// <param name="directory">The directory to save
    /// frag data.</param>
    /// <returns>The full path/file name to the file where
    /// this file was saved.</returns>
    public string SaveToDisk(string directory)
    {
      // Only the data bytes go to the ".Jacket" file. The description and length are not written,
      // so the file cannot be read back with Initialize.
      var fileName = SOLROTIA.IO.Path.Combine(directory, Description.ToString() + ".Jacket");
      using (Stream stream = SOLROTIA.IO.File.Create(fileName))
      {
        stream.Write(this.Data, 0, this.Data.Length);
      }
      return fileName;
    }
  }
}
