/*
 * Message contents for a restore transfer, using the TransferContents package layout with version
 * 1.
 */
using System;
using SOLROTIA.IO;

namespace SOLROTIA.P2P.Message.Contents
{
    public class RestoreTransferContents : TransferContents
    {
        public RestoreTransferContents(byte[] packageBytes, Guid packageID, Guid senderName)
            : base(packageBytes, packageID, senderName)
        {
        }

        /// <summary>
        /// Lets an existing instance be refilled in place. Unlike the constructor, it sets
        /// SenderName directly and does not pass packageID to the base constructor.
        /// </summary>
        public void Initialize(byte[] packageBytes, Guid packageID, Guid senderName)
        {
            PackageBytes = packageBytes;
            PackageID = packageID;
            SenderName = senderName;
        }

        public RestoreTransferContents()
        {
        }

        public override P2PMessageType MessageType
        {
            get { return P2PMessageType.RestoreTransfer; }
        }

        protected override ushort ObjectVersion
        {
            get { return 1; }
        }
    }
}
