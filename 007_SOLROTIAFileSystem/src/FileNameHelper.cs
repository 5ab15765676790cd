using System;
using System.Collections.Generic;
using System.IO;

namespace SOLROTIA.FileSystem
{
    /// <summary>
    /// A helper class that aids in building of and parsing the jacket file names.
    /// </summary>
    public static class FileNameHelper
    {
        /// <summary>
        /// Gets the frag names for chunk ID.
        /// </summary>
        /// <param name="baseFileName">Name of the base file.</param>
        /// <param name="chunkID">The chunk ID.</param>
        /// <param name="numFrags">The num frags.</param>
        /// <returns>A list of frag names for a specified ChunkID.</returns>
        public static List<string> GetFragNamesForChunkID(string baseFileName, int chunkID, int numFrags)
        {
            // Names are produced whether or not the files exist, so a chunk can be rebuilt from
            // its frags even when the base file is missing.
            List<string> frags = new List<string>();

            // also handle lost base file. Just get the names. We might have enough frags to reconstruct.
            for (int add = 0; add < numFrags; add++)
            {
                frags.Add(string.Format(@"{0}.{1}.{2}{3}", baseFileName, chunkID.ToString(), add.ToString(), ".Jacket"));
            }
            return frags;
        }

        /// <summary>
        /// Gets the ID of the chunk from a path.
        /// </summary>
        /// <param name="path">The full path to file. The .Jacket, .Frag etc extensions must be attached</param>
        /// <returns>An int</returns>
        public static int GetChunkIDFromPath(string path)
        {
            // The path may contain no dots other than those in "<guid>.<chunk>.<frag>.Jacket". A
            // dot in a folder name breaks the parsing.
            string[] parts = path.Split(new char[] { '.' });
            if (parts.Length != 4) throw new InvalidDataException("File is in wrong format.");
            return Convert.ToInt32(parts[parts.Length - 3]);
        }

        /// <summary>
        /// Gets the ID of the frag from a path.
        /// </summary>
        /// <param name="path">The path.</param>
        public static int GetFragIDFromPath(string path)
        {
            string[] parts = path.Split(new char[] { '.' });
            if (parts.Length != 4) throw new InvalidDataException("File is in wrong format.");
            return Convert.ToInt32(parts[parts.Length - 2]);
        }

        /// <summary>
        /// Gets the frag ID from path.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="sourceFileGUID">The source file GUID.</param>
        /// <param name="ChunkID">The chunk ID.</param>
        /// <param name="FragID">The frag ID.</param>
        public static void GetFragDescFromPath(string path,
            out Guid sourceFileGUID, out int ChunkID, out int FragID)
        {
            string[] parts = path.Split(new char[] { '.' });

            if (parts.Length != 4) throw new InvalidDataException("File is in wrong format.");

            // The GUID is the last path segment before the first dot.
            string[] first = parts[parts.Length - 4].Split(new char[] { '\\' });


            FragID = Convert.ToInt32(parts[parts.Length - 2]);
            ChunkID = Convert.ToInt32(parts[parts.Length - 3]);

            sourceFileGUID = new Guid(first[first.Length - 1]);
        }

        /// <summary>
        /// Gets the frag ID from path.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="sourceFileGUID">The source file GUID.</param>
        /// <param name="ChunkID">The chunk ID.</param>
        /// <param name="FragID">The frag ID.</param>
        public static void GetSentFragDescFromPath(string path,
            out Guid machineID, out Guid sourceFileGUID, out int ChunkID, out int FragID)
        {
            string[] parts = path.Split(new char[] { '.' });

            if (parts.Length != 6) throw new InvalidDataException("File is in wrong format.");

            string[] first = parts[parts.Length - 6].Split(new char[] { '\\' });


            ChunkID = Convert.ToInt32(parts[parts.Length - 4]);
            FragID = Convert.ToInt32(parts[parts.Length - 3]);

            machineID = new Guid(first[first.Length - 1]);
            sourceFileGUID = new Guid(parts[parts.Length - 5]);
        }

        /// <summary>
        /// Gets the path of the sent frag.
        /// </summary>
        /// <param name="path">The path.</param>
        /// <param name="targetMachine">The target machine.</param>
        public static string GetSentFragPath(string path, string targetMachine)
        {
            string fileName = SOLROTIA.IO.Path.GetFileName(path);
            // Prefixes the target machine and adds ".Sent", for example "m.g.1.2.Jacket" becomes
            // "<target>.m.g.1.2.Jacket.Sent".
            string newFileName = string.Format("{0}.{1}{2}", targetMachine, fileName, ".Sent");
            // Replace acts on every occurrence, so a folder that contains the same text as the
            // file name is changed too.
            return path.Replace(fileName, newFileName);
        }



        /// <summary>
        /// Gets the name of the storage machine name from DB name.
        /// </summary>
        /// <param name="fileName">Name of the file.</param>
        public static string GetStorageMachineNameFromDBName(string fileName)
        {
            if (!string.IsNullOrEmpty(fileName))
            {
                string[] parts = fileName.Split(new char[] { '\\' });
                string[] parsedFileName = parts[parts.Length - 1].Split(new char[] { '.' });
                // Returns the file name up to its first dot.
                return parsedFileName[0];
            }
            else throw new FormatException("Name is null or empty");
        }
    }
}
