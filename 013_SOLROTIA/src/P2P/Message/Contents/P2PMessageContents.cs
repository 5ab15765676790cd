/*
 * Base class for every P2P message body, adding a common envelope on top of
 * VersionedPersistedObject. On write, PreWriteData emits a 128-byte zeroed block and then the
 * message type byte. WriteInternalData then emits the sender GUID, DateSent as a 64-bit value, the
 * message GUID and the subclass's contents. The read overrides consume the same bytes in the same
 * order, so subclasses handle only their own bodies.
 */
using System;
using System.IO;
using SOLROTIA.IO.Persistence;
using SOLROTIA.Logging;

namespace SOLROTIA.P2P.Message.Contents
{
    public abstract class P2PMessageContents : VersionedPersistedObject
    {
        /// <summary>
        /// Sender's identity
        /// </summary>
        public Guid SenderName { get; set; }

        /// <summary>
        /// Unique identity of this message
        /// </summary>
        public Guid MessageID { get; protected set; }

        /// <summary>
        /// Date and time this message was created
        /// </summary>
        public DateTime DateSent { get; private set; }

        public abstract P2PMessageType MessageType { get; }
        
        protected abstract void InitializeContents(BinaryReader reader);
        protected abstract void WriteContents(BinaryWriter writer);

        public P2PMessageContents(Guid senderName)
        {
            SenderName = senderName;
            DateSent = DateTime.MinValue;
            MessageID = Guid.NewGuid();
        }

        public P2PMessageContents(Guid senderName, Guid messageID)
        {
            SenderName = senderName;
            DateSent = DateTime.MinValue;
            MessageID = messageID;
        }

        /// <summary>
        /// Leaves every property at its default, so InternalInitialize can fill them from the
        /// stream.
        /// </summary>
        public P2PMessageContents()
            : base()
        {
        }

        #region VersionedPersistedObject Members

        protected override void InternalInitialize(BinaryReader reader)
        {
            // Skip the header data since it has already been read
            SenderName = new Guid(reader.ReadBytes(16));
            // ToBinary and FromBinary keep the DateTime Kind together with the ticks in one Int64.
            DateSent = DateTime.FromBinary(reader.ReadInt64());
            MessageID = new Guid(reader.ReadBytes(16));
            InitializeContents(reader);
        }

        protected override void WriteInternalData(BinaryWriter writer)
        {
            writer.Write(SenderName.ToByteArray());
            writer.Write(DateSent.ToBinary());
            writer.Write(MessageID.ToByteArray());
            WriteContents(writer);
        }

        protected override void PreInitialize(BinaryReader reader)
        {
            // skip fixed part
            reader.ReadBytes(128);
            // The type byte is read past without being compared to MessageType.
            reader.ReadByte();
        }

        protected override void PreWriteData(BinaryWriter writer)
        {
            byte[] dummy1 = new byte[128];
            // write fixed part
            writer.Write(dummy1);
            writer.Write((byte)MessageType);
        }

        #endregion
    }
}
