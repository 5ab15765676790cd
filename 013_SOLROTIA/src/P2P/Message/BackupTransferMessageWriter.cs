/*
 * Builds a backup-transfer message in a byte array the caller supplies. The constructor writes a
 * P2PMessageHeader that carries the sender and uses the package ID as the message ID. WritePackage
 * then appends exactly one package through TransferContents. MessageLength is the number of bytes
 * written so far, which is the used part of the buffer.
 */
using System;
using System.IO;
using SOLROTIA.P2P.Message.Contents;
using SOLROTIA.Shared.FragData;

namespace SOLROTIA.P2P.Message
{
    public class BackupTransferMessageWriter : IDisposable
    {
        private readonly Guid PackageID;
        public bool HasPackage { get; private set; }
        public int MessageLength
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

        private readonly MemoryStream backingStream;
        private readonly BinaryWriter streamWriter;

        public BackupTransferMessageWriter(byte[] buffer, Guid packageID, Guid senderName)
        {
            // A MemoryStream over an existing array cannot grow, so writing past the buffer's
            // length throws NotSupportedException.
            backingStream = new MemoryStream(buffer);
            streamWriter = new BinaryWriter(backingStream);
            PackageID = packageID;
            P2PMessageHeader header = new P2PMessageHeader(senderName, packageID, BackupTransferContents.ContentsVersion, P2PMessageType.BackupTransfer);
            header.WriteData(streamWriter);
        }

        public void WritePackage(byte[] buffer, int packageLength)
        {
            // A second package is refused with an exception instead of being appended after the
            // first.
            if (HasPackage)
            {
                throw new InvalidOperationException("Cannot add more than one package to a transfer message");
            }
            TransferContents.WritePackage(streamWriter, PackageID, buffer, packageLength);
            HasPackage = true;
        }

        #region IDisposable Members

        public void Dispose()
        {
            if (streamWriter != null)
            {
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
