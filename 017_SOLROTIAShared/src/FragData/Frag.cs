/*
 * Pairs a FragDescription with its payload bytes and moves them to and from a binary stream. The
 * layout is the description's 24 bytes, then an int32 length, then exactly that many payload
 * bytes. Reading gets the description from FragDescriptionPool and validates the length against
 * the bytes left in the stream before reading the payload, so a truncated or corrupted stream
 * raises InvalidFragDataException instead of returning a short frag. Writing has a static form
 * that takes a description, a buffer and a count, so callers can store a prefix of a larger
 * buffer. SaveToDisk writes only the payload to a file named after the description.
 */
using System.IO;
using SOLROTIA.IO;
using SOLROTIA.IO.Persistence;

using SOLROTIA.Shared.Exceptions;

namespace SOLROTIA.Shared.FragData {
    public class Frag : IPersistedObject {
        /// <summary>
        /// Primary key is Source file GUID
        /// </summary>
        public FragDescription Description { get; set; }
        public byte[] Data { get; set; }

        #region Constructors

        public Frag() { }

        public Frag(FragDescription description, byte[] data) {
            Description = description;
            Data = data;
        }

        public Frag(BinaryReader reader) {
            Initialize(reader);
        }
        #endregion

        #region Static Methods

        /// <summary>
        /// Only the first length bytes of data are written, and the int32 written before them
        /// carries that same count, so Initialize reads back exactly those bytes and no trailing
        /// buffer space.
        /// </summary>
        public static void WriteData(BinaryWriter writer, FragDescription description, byte[] data, int length) {
            description.WriteData(writer);
            writer.Write(length);
            // The payload has no prefix of its own; the int32 written just before it is the only
            // length marker.
            writer.BaseStream.Write(data, 0, length);
        }

        #endregion

        #region IPersistedObject Members

        public void Initialize(byte[] objectBytes) {
            using (MemoryStream ms = new MemoryStream(objectBytes)) {
                using (BinaryReader reader = new BinaryReader(ms)) {
                    this.Initialize(reader);
                }
            }
        }

        public void Initialize(BinaryReader reader) {
            try {
                // The description comes from the shared pool, so this Frag holds a pooled instance
                // that FragPool.Free returns along with the Frag.
                Description = FragDescriptionPool.Get(reader);
            } catch (System.ArgumentException argex) {
                throw new InvalidFragDataException(argex.Message);
            } catch (IOException ioex) {
                throw new InvalidFragDataException(ioex.Message);
            }
            int dataLength = reader.ReadInt32();
            // Rejects a length of zero or less and any length larger than the bytes left; e.g.
            // length 500 at position 120 in a 600-byte stream leaves 480 bytes, so it throws. The
            // stream must support Length and Position.
            if (dataLength <= 0 || dataLength > reader.BaseStream.Length - reader.BaseStream.Position) {
                // The reported position is moved back 4 bytes so it points at the length field
                // itself, not at the byte after it.
                throw new InvalidFragDataException(reader.BaseStream.Position - sizeof(System.Int32), string.Format("Frag length = {0:#,##0}, reader position = {1:#,##0}, reader length = {2:#,##0}.  This usually happens after a hard crash or shutdown.", dataLength, reader.BaseStream.Position - sizeof(System.Int32), reader.BaseStream.Length));
            }
            Data = reader.ReadBytes(dataLength);
        }

        public void WriteData(BinaryWriter writer) {
            // Data must be set, and all of it is written.
            WriteData(writer, Description, Data, Data.Length);
        }

        public byte[] GetObjectBytes() {
            using (MemoryStream ms = new MemoryStream()) {
                using (BinaryWriter writer = new BinaryWriter(ms)) {
                    WriteData(writer);
                    // ToArray runs inside the writer's using block, before disposing the writer
                    // closes the stream.
                    return ms.ToArray();
                }
            }
        }

        #endregion

        public string SaveToDisk(string directory) {
            // The file name is the description's GUID.chunk.frag text with the .Jacket extension.
            string filePath = SOLROTIA.IO.Path.Combine(directory, this.Description.ToString() + ".Jacket");

            using (System.IO.FileStream fs = SOLROTIA.IO.File.Create(filePath)) {
                // Only the payload is saved; the description survives only in the file name.
                fs.Write(this.Data, 0, this.Data.Length);
                return filePath;
            }
        }
    }
}
