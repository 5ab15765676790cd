/*
 * Lays out a package in a fixed buffer the caller supplies. The constructor writes a VPOHeader
 * with PackageVPO.PackageVersion, and each WriteFrag appends one hashed fragment through
 * HashedFrag.WriteData. PackageLength gives the number of bytes used so far, header included.
 */
using System.IO;
using SOLROTIA.Common.Packaging;
using SOLROTIA.IO.Persistence;
using SOLROTIA.Shared.FragData;
using System;

namespace SOLROTIA.P2P.Message
{
    /// <summary>
    /// This class facilitates safe creation of PackageVPOs within a supplied
    /// stream.  This class implements the IDisposable interface so that it
    /// may be used within <code>using</code> blocks.
    /// </summary>
    public class PackageWriter : IDisposable
    {
        public bool HasFrags { get; private set; }

        private readonly MemoryStream backingStream;
        private readonly BinaryWriter streamWriter;

        public PackageWriter(byte[] buffer, Guid packageID)
        {
            // The MemoryStream wraps the array without growing it, so the header and all fragments
            // together must fit in buffer.Length bytes.
            backingStream = new MemoryStream(buffer);
            streamWriter = new BinaryWriter(backingStream);
            VPOHeader header = new VPOHeader(PackageVPO.PackageVersion);
            header.WriteData(streamWriter);
        }

        public int PackageLength
        {
            get
            {
                if (backingStream != null)
                {
                    return (int) backingStream.Position;
                }

                return -1;
            }
        }

        public void WriteFrag(FragDescription desc, byte[] data, int length, string hash)
        {
            // HasFrags is set before the write, so it reads true even if HashedFrag.WriteData
            // throws.
            HasFrags = true;
            HashedFrag.WriteData(streamWriter, desc, data, length, hash);
        }

        #region IDisposable Members

        public void Dispose()
        {
            if (streamWriter != null)
            {
                // Closing the BinaryWriter also closes the MemoryStream it wraps, so the later
                // dispose has no further effect.
                streamWriter.Close();
            }

            if (backingStream != null)
            {
                backingStream.Dispose();
            }
        }

        #endregion
    }
}
