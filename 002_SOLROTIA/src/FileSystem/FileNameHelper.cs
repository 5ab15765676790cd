/*
 * Builds and parses the dotted names of fragment files, base.chunk.frag.Jacket, and of their sent
 * copies, which gain a target-machine prefix and a .Sent suffix. The parsers split the whole path
 * on dots and check the token count, so any extra dot anywhere in the path makes them throw
 * InvalidDataException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SOLROTIA.IO;

namespace SOLROTIA.FileSystem
{
    public static class FileNameHelper
    {
        /// <summary>
        /// Yields numFrags names with fragment numbers 0 to numFrags-1: base X, chunk 2 and
        /// numFrags 3 give X.2.0.Jacket, X.2.1.Jacket and X.2.2.Jacket. Zero or a negative count
        /// gives an empty list.
        /// </summary>
        public static List<string> GetFragNamesForChunkID(string baseFileName, int chunkID, int numFrags)
        {
            List<string> res = new List<string>();

            for (int i = 0; i < numFrags; i++)
            {
                res.Add(string.Format(@"{0}.{1}.{2}{3}", baseFileName, chunkID.ToString(), i.ToString(), ".Jacket"));
            }
            return res;
        }

        public static int GetChunkIDFromPath(string path)
        {
            string[] tokens = path.Split('.');
            if (tokens.Length != 4)
                throw new InvalidDataException("File is in wrong format.");

            // For C:\dir\{guid}.3.1.Jacket the tokens are the path up to the GUID, 3, 1 and
            // Jacket, so the chunk ID is 3.
            return Convert.ToInt32(tokens[tokens.Length - 3]);
        }

        public static int GetFragIDFromPath(string path)
        {
            string[] tokens = path.Split('.');
            if (tokens.Length != 4)
                throw new InvalidDataException("File is in wrong format.");

            return Convert.ToInt32(tokens[tokens.Length - 2]);
        }

        public static void GetFragDescFromPath(string path, out Guid sourceFileGUID, out int ChunkID, out int FragID)
        {
            string[] tokens = path.Split('.');
            if (tokens.Length != 4)
                throw new InvalidDataException("File is in wrong format.");
            // The GUID is the last backslash-separated segment of the first token, that is, the
            // file name before its first dot.
            string[] tokens2 = tokens[tokens.Length - 4].Split('\\');
            FragID = Convert.ToInt32(tokens[tokens.Length - 2]);
            ChunkID = Convert.ToInt32(tokens[tokens.Length - 3]);
            sourceFileGUID = new Guid(tokens2[tokens2.Length -1]);
        }

        public static void GetSentFragDescFromPath(string path, out Guid machineID, out Guid sourceFileGUID, out int ChunkID, out int FragID)
        {
            string[] tokens = path.Split('.');
            if (tokens.Length != 6)
                throw new InvalidDataException("File is in wrong format.");
            // A sent name looks like {machine}.{source}.{chunk}.{frag}.Jacket.Sent, which gives
            // six tokens: the machine GUID ends the first token and the source GUID is the second.
            string[] tokens2 = tokens[tokens.Length - 6].Split('\\');
            ChunkID = Convert.ToInt32(tokens[tokens.Length - 4]);
            FragID  = Convert.ToInt32(tokens[tokens.Length - 3]);
            machineID = new Guid(tokens2[tokens2.Length - 1]);
            
            sourceFileGUID = new Guid(tokens[tokens.Length - 5]);
        }

        public static string GetSentFragPath(string path, string targetMachine)
        {
            string fileName = SOLROTIA.IO.Path.GetFileName(path);
            // Path C:\dir\X.2.1.Jacket with target M becomes C:\dir\M.X.2.1.Jacket.Sent, the form
            // that GetSentFragDescFromPath parses.
            string newName = string.Format("{0}.{1}{2}", targetMachine, fileName, ".Sent");
            return path.Replace(fileName, newName);
        }

        public static string GetStorageMachineNameFromDBName(string fileName)
        {
            if (!string.IsNullOrEmpty(fileName))
            {
                // Takes the text before the first dot of the last path segment: D:\db\name.ext
                // gives name, and a name without a dot is returned whole.
                string[] dirTokens = fileName.Split('\\');
                string lastToken = dirTokens[dirTokens.Length - 1];
                return lastToken.Split('.')[0];
            }
            throw new FormatException("Name is null or empty");
        }
    }
}
