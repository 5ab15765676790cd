/*
 * Message contents with an empty body, whose version and message type come from the caller instead
 * of being fixed by the class. Writing it therefore emits only the common envelope of some other
 * message type. BackupTransferMessageWriter uses it to write a backup-transfer prefix before
 * appending the package bytes itself.
 */
using System;
using System.IO;

namespace SOLROTIA.P2P.Message.Contents
{
    public class P2PMessageHeader : P2PMessageContents
    {
        ushort _objectVersion;
        P2PMessageType _messageType;

        public P2PMessageHeader(Guid senderName, Guid messageID, ushort objectVersion, P2PMessageType messageType)
            : base(senderName, messageID)
        {
            SenderName = senderName;
            MessageID = messageID;
            _objectVersion = objectVersion;
            _messageType = messageType;
        }

        /// <summary>
        /// This overload makes a new message ID instead of taking one from the caller.
        /// </summary>
        public P2PMessageHeader(Guid senderName, ushort objectVersion, P2PMessageType messageType)
            : base(senderName)
        {
            SenderName = senderName;
            MessageID = Guid.NewGuid();
            _messageType = messageType;
            _objectVersion = objectVersion;
        }

        protected override ushort ObjectVersion
        {
            get { return _objectVersion; }
        }

        public override P2PMessageType MessageType
        {
            get { return _messageType; }
        }

        protected override void InitializeContents(BinaryReader reader)
        {
        }

        protected override void WriteContents(BinaryWriter writer)
        {
        }
    }
}
