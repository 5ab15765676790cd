/*
 * Message contents for a backup transfer. It reuses the package layout of TransferContents and
 * only supplies its own message type and version 1.
 */
using System;

namespace SOLROTIA.P2P.Message.Contents
{
    public class BackupTransferContents : TransferContents
    {
        public BackupTransferContents(byte[] packageBytes, Guid packageID, Guid senderName)
            : base(packageBytes, packageID, senderName)
        {
        }
        public BackupTransferContents()
        {
        }

        /// <summary>
        /// Static so other code can read the version without an instance; ObjectVersion returns
        /// this same value.
        /// </summary>
        public static ushort ContentsVersion { get { return 1; } }

        public override P2PMessageType MessageType
        {
            get { return P2PMessageType.BackupTransfer; }
        }

        protected override ushort ObjectVersion
        {
            get { return ContentsVersion; }
        }
    }
}
