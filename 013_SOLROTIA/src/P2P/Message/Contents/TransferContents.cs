/*
 * Shared body for messages that carry a binary package: the package ID as 16 bytes, an Int32
 * length, then the raw bytes. Reading happens only when FileVersion is 1, and writing only when
 * ObjectVersion is 1. For any other version the body is left out on both sides.
 */
using System;
using System.IO;
using SOLROTIA.IO;

namespace SOLROTIA.P2P.Message.Contents
{
    public abstract class TransferContents : P2PMessageContents
    {
        public byte[] PackageBytes { get; protected set; }
        public Guid PackageID { get; protected set; }

        public TransferContents(byte[] packageBytes, Guid packageID, Guid senderName)
            : base(senderName, packageID)
        {
            PackageBytes = packageBytes;
            PackageID = packageID;
        }
        public TransferContents()
        {
        }

        protected override void InitializeContents(BinaryReader reader)
        {
            if (FileVersion == 1)
            {
                PackageID = new Guid(reader.ReadBytes(16));
                int dataLength = reader.ReadInt32();
                PackageBytes = ReadPackageBytes(reader, dataLength);
            }
        }

        private static byte[] ReadPackageBytes(BinaryReader reader, int length)
        {
            // A negative length is rejected before anything is read, so the loop below only sees
            // zero or more; zero yields an empty array.
            if (length < 0)
                throw new InvalidDataException("Package length is negative.");

            using (MemoryStream buffer = new MemoryStream())
            {
                int remaining = length;
                // Reads in pieces of at most 81920 bytes; a length of 200000 is read as 81920,
                // 81920, then 36160. An empty piece means the stream ended, so the result can be
                // shorter than length.
                while (remaining > 0)
                {
                    byte[] chunk = reader.ReadBytes(Math.Min(remaining, 81920));
                    if (chunk.Length == 0)
                        break;
                    buffer.Write(chunk, 0, chunk.Length);
                    remaining -= chunk.Length;
                }
                return buffer.ToArray();
            }
        }

        public static void WritePackage(BinaryWriter writer, Guid packageID, byte[] package, int packageLength)
        {
            writer.Write(packageID.ToByteArray());
            writer.Write(packageLength);
            // Writes straight to the base stream, and writes only the first packageLength bytes of
            // package, which must not exceed its size.
            writer.BaseStream.Write(package, 0, packageLength);
        }

        protected override void WriteContents(BinaryWriter writer)
        {
            if (ObjectVersion == 1)
            {
                WritePackage(writer, PackageID, PackageBytes, PackageBytes.Length);
            }
        }
    }
}
