/*
 * Restore-resume message whose body is only a block of filler bytes, zero-filled, 512000 by
 * default or a size the caller chooses.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using SOLROTIA.Logging;

namespace SOLROTIA.P2P.Message.Contents
{
    public class ResumeRestoreContents : P2PMessageContents
    {
        public override P2PMessageType MessageType
        {
            get { return P2PMessageType.ResumeRestoreRequest; }
        }

        byte[] fillerBytes = new byte[512000];
        int size = 512000;

        public ResumeRestoreContents(Guid senderName)
            : base(senderName)
        {
        }

        public ResumeRestoreContents() : base()
        {
        }

        /// <summary>
        /// With no base initializer, the parameterless base constructor runs, so SenderName and
        /// MessageID keep their defaults.
        /// </summary>
        public ResumeRestoreContents(int size)
        {
            this.size = size;
            fillerBytes = new byte[size];
        }

        protected override void InitializeContents(BinaryReader reader)
        {
            // Reads exactly size bytes, so the receiving object must be built with the same size
            // the sender used.
            fillerBytes = reader.ReadBytes(size); 
        }

        protected override void WriteContents(BinaryWriter writer)
        {             
            writer.Write(fillerBytes);
        }

        protected override ushort ObjectVersion { get { return 1; } }
    }
}
