/*
 * Holds the three jacket header fields, padding length, encryption type and compression type, and
 * serializes them as 32-bit integers through the versioned persistence base.
 */
using System.IO;
using SOLROTIA.IO;
using SOLROTIA.IO.Persistence;

namespace SOLROTIA.Operations
{
  public class JacketHeader : VersionedPersistedObject
  {
    public EncryptionType EncryptionType { get; private set; }
    public CompressionType CompressionType { get; private set; }
    public int Padding { get; private set; }

    /// <summary>
    /// Used before reading a header from a stream, as BaseJacketizer does.
    /// </summary>
    public JacketHeader()
    { }

    public JacketHeader(int padding, EncryptionType eType, CompressionType cType)
    {
      Padding = padding;
      EncryptionType = eType;
      CompressionType = cType;
    }

    protected override ushort ObjectVersion
    {
      get
      {
        return 1;
      }
    }

    protected override void InternalInitialize(BinaryReader reader)
    {
      // Fields are read in the same order WriteInternalData writes them; changing one order
      // without the other scrambles the header.
      Padding = reader.ReadInt32();
      EncryptionType = (EncryptionType)reader.ReadInt32();
      CompressionType = (CompressionType)reader.ReadInt32();
    }

    protected override void WriteInternalData(BinaryWriter writer)
    {
      writer.Write(Padding);
      writer.Write((int)EncryptionType);
      writer.Write((int)CompressionType);
    }
  }
}
