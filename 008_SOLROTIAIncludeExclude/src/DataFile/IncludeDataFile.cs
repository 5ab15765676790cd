using System;
using System.Collections.Generic;
using System.IO;
using SOLROTIA.IO.Persistence;

namespace SOLROTIA.IncludeExclude.DataFile
{
    public static class IncludeDataFile
    {
        /// <summary>
        /// The include list of a drive. It is kept once written, even empty: its being there means
        /// the drive's default folders have been included.
        /// </summary>
        public static string GetFilePath(string vsn)
        {
            return ListFile.GetFilePath(vsn, ".include");
        }
    }

    /// <summary>
    /// The include and exclude lists of the drives, in the application data folder, one file a
    /// list: the paths, without their drive, as a PersistedStringList.
    /// </summary>
    internal static class ListFile
    {
        internal static string GetExcludeFilePath(string vsn)
        {
            return GetFilePath(vsn, ".exclude");
        }

        internal static string GetFilePath(string vsn, string extension)
        {
            return IO.Globals.AppDataPath + "\\IncludeExclude\\" + vsn + extension;
        }

        /// <summary>
        /// "C:\Users\" and "\Users" both give "\Users"; a drive alone gives "\".
        /// </summary>
        internal static string DriveRelative(string path)
        {
            string item = path.Length >= 2 && path[1] == ':' ? path.Substring(2) : path;
            item = item.TrimEnd('\\');
            return item.Length == 0 ? "\\" : item;
        }

        internal static List<string> Read(string filePath)
        {
            var list = new PersistedStringList();
            if (IO.File.Exists(filePath))
            {
                using (Stream stream = IO.File.OpenRead(filePath))
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    list.Initialize(reader);
                }
            }
            return list;
        }

        internal static void Write(string filePath, List<string> list)
        {
            string directory = IO.Path.GetDirectoryName(filePath);
            if (!IO.Directory.Exists(directory))
            {
                IO.Directory.CreateDirectory(directory);
            }
            using (Stream stream = IO.File.Create(filePath))
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                new PersistedStringList(list).WriteData(writer);
            }
        }
    }
}
