/*
 * Message contents that ask a peer to cancel a restore. After the common envelope, the body is one
 * 32-bit RestoreRequestID, written and read in the same way.
 */
using System;
using System.IO;

namespace SOLROTIA.P2P.Message.Contents
{
    public class CancelRestoreContents : P2PMessageContents
    {
        public override P2PMessageType MessageType
        {
            get { return P2PMessageType.CancelRestoreRequest; }
        }

        /// <summary>
        /// Stays -1 until a caller sets an ID or a read overwrites it.
        /// </summary>
        public int RestoreRequestID = -1;

        public CancelRestoreContents(Guid senderName)
            : base(senderName)
        {
        }
        public CancelRestoreContents()
            : base()
        {
        }

        protected override void InitializeContents(BinaryReader reader)
        {
            RestoreRequestID = reader.ReadInt32();            
        }

        protected override void WriteContents(BinaryWriter writer)
        {             
            writer.Write(RestoreRequestID);
        }

        protected override ushort ObjectVersion
        {
            get { return 1; }
        }

    }
}
