/*
 * Contract for objects that load from a byte array or BinaryReader and write themselves back out.
 */
using System.IO;

namespace SOLROTIA.IO.Persistence
{
    public interface IPersistedObject
    {
        void Initialize(byte[] objectBytes);

        void Initialize(BinaryReader reader);

        void WriteData(BinaryWriter writer);

        byte[] GetObjectBytes();
    }
}
