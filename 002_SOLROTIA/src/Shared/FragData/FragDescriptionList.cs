/*
 * A list of FragDescription objects that persists itself through HierarchicalFragDescList.
 * WriteData and GetObjectBytes convert the list to that form and write it, and Initialize reads
 * that form back and appends its entries.
 */
using System.Collections.Generic;
using System.IO;

using SOLROTIA.IO.Persistence;

namespace SOLROTIA.Shared.FragData
{
  /// <summary>
  /// Encapsulates a list of fragment descriptions, and the ability to serialize and deserialize itself.
  /// </summary>
  public class FragDescriptionList : List<FragDescription>, IPersistedObject
  {
    public void Initialize(byte[] objectBytes)
    {
      // An empty array leaves the list unchanged instead of reading from an empty stream.
      if (objectBytes.Length > 0)
      {
        using (Stream stream = new MemoryStream(objectBytes))
        {
          using (BinaryReader reader = new BinaryReader(stream))
          {
            this.Initialize(reader);
          }
        }
      }
    }

    public void Initialize(BinaryReader reader)
    {
      HierarchicalFragDescList hKList = new HierarchicalFragDescList(reader);
      // Entries are appended to whatever the list already holds; the list is not cleared first.
      foreach (FragDescription fd in hKList.ToFragDescList())
        this.Add(fd);
    }

    public void WriteData(BinaryWriter writer)
    {
      HierarchicalFragDescList hKList = new HierarchicalFragDescList(this);
      hKList.WriteData(writer);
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
  }
}
