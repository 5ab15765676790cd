/*
 * Turns cached message files back into typed message contents, and builds and parses the file
 * names that record each message's type. GetPath writes names of the form "{guid}.{type
 * number}.{extension}". GetMessageTypeFromPath splits that name to recover the type number.
 * GetMessageFromDisk uses that number to decide which contents class to initialize from the file's
 * bytes. Files must be named through GetPath for reading them back to pick the right class.
 */
using System;
using SOLROTIA.IO;
using SOLROTIA.P2P;
using SOLROTIA.P2P.Message.Contents;
using SOLROTIA.IO.Persistence;

namespace SOLROTIA.Listener
{
    class CachedMessage
    {
        /// <summary>
        /// Reads the whole file into one buffer first, then picks the contents class from the type
        /// number in the file name and initializes it with those bytes; a type with no case here
        /// throws InvalidOperationException, but only after the file has been read.
        /// </summary>
        public static P2PMessageContents GetMessageFromDisk(string path)
        {
            int readThusFar = 0;
            byte[] toReturn = null;

            using (System.IO.FileStream fs = File.OpenRead(path))
            {
                if (toReturn == null)
                    toReturn = new byte[fs.Length];


                // A single Read may return fewer bytes than requested, so it repeats from the
                // current offset until the buffer is full.
                while(readThusFar < fs.Length)
                    readThusFar += fs.Read(toReturn, readThusFar, (int)fs.Length - readThusFar);
            }
            
            switch (GetMessageTypeFromPath(path))
            {
                case P2PMessageType.BackupTransfer:
                    BackupTransferContents toReturnBTC = new BackupTransferContents();
                    toReturnBTC.Initialize(toReturn);
                    return toReturnBTC;
                case P2PMessageType.RestoreTransfer:
                    RestoreTransferContents toReturnRTC = new RestoreTransferContents();
                    toReturnRTC.Initialize(toReturn);
                    return toReturnRTC;
                case P2PMessageType.ErasedAhead:
                    ErasedAheadContents toReturnEAC = new ErasedAheadContents();
                    toReturnEAC.Initialize(toReturn);
                    return toReturnEAC;
                case P2PMessageType.RSVRequest:
                    RSVRequestContents toReturnRREC = new RSVRequestContents();
                    toReturnRREC.Initialize(toReturn);
                    return toReturnRREC;
                case P2PMessageType.RSVResponse:
                    RSVResponseContents toReturnRSRC = new RSVResponseContents();
                    toReturnRSRC.Initialize(toReturn);
                    return toReturnRSRC;
                case P2PMessageType.DeleteStoredFrags:
                    DeleteStoredFragsContents toReturnDEL = new DeleteStoredFragsContents();
                    toReturnDEL.Initialize(toReturn);
                    return toReturnDEL;
                default:
                    throw new InvalidOperationException("invalid cached message type in GetMessageFromDisk");
            }
        }

        public static string GetPath(Guid messageID, P2PMessageType type, string extension)
        {
            // Example: a type whose value is 3 with extension "incomingmessage" gives
            // "<guid>.3.incomingmessage"; a Guid's default string form contains no dots, so the
            // type is always the second dot-separated segment.
            return String.Format(@"{0}.{1}.{2}", messageID, (int) type, extension);
        }

        public static P2PMessageType GetMessageTypeFromPath(string path)
        {
            string fileName = SOLROTIA.IO.Path.GetFileName(path);
            // For "<guid>.3.incomingmessage" index 1 is "3"; a name with no dot throws
            // IndexOutOfRangeException, and a non-numeric segment makes Convert.ToInt32 throw
            // FormatException.
            string simpleFileName = fileName.Split('.')[1];

            return (P2PMessageType) System.Convert.ToInt32(simpleFileName);
        }
    }
}
