using System;

namespace SOLROTIA.IO
{
    /// <summary>
    /// This class wraps the .NET System.IO.Path class and provides an additional level of error abstraction.
    /// </summary>
    public static class Path
    {
        /// <summary>
        /// This is a read-only field that contains the new alternate directory separator character on the current system.
        /// </summary>
        public static readonly char AltDirectorySeparatorChar = System.IO.Path.AltDirectorySeparatorChar;

        /// <summary>
        /// This is a read-only field that contains the new directory separator character on the current system.
        /// </summary>
        public static readonly char DirectorySeparatorChar = System.IO.Path.DirectorySeparatorChar;

        /// <summary>
        /// This is a read-only field that contains the new platform-specific environment path separator character.
        /// </summary>
        public static readonly char PathSeparator = System.IO.Path.PathSeparator;

        /// <summary>
        /// This is a read-only field that contains the new volume separator character on the current platform.
        /// </summary>
        public static readonly char VolumeSeparatorChar = System.IO.Path.VolumeSeparatorChar;

        /// <summary>
        /// This is a deprecated field that contains the invalid path characters on the current platform. This field is deprecated, 
        /// please use GetInvalidPathChars or GetInvalidFileNameChars instead.
        /// </summary>
        [Obsolete("Please use GetInvalidPathChars or GetInvalidFileNameChars instead.")]
        public static readonly char[] InvalidPathChars;

        /// <summary>
        /// This method changes the extension of a path string. 
        /// </summary>
        /// <param name="path">The path information to modify. The path cannot contain any of the characters defined in InvalidPathChars.</param>
        /// <param name="extension">The new extension (with or without a leading period). Specify null to remove an existing extension from path.</param>
        /// <returns>The modified path information. On Windows-based desktop platforms, if path is null or an empty string (""), 
        /// the path information is returned unmodified. If extension is null, the returned string contains the specified path with 
        /// its extension removed. If path has no extension, and extension is not null, the returned path string contains extension 
        /// appended to the end of path</returns>
        public static string ChangeExtension(string path, string extension)
        {
            return System.IO.Path.ChangeExtension(path, extension);
        }

        /// <summary>
        /// This method is used to combine two strings into one path.
        /// </summary>
        /// <param name="path1">The first path to combine</param>
        /// <param name="path2">The second path to combine</param>
        /// <returns>The combination of path1 and path2</returns>
        public static string Combine(string path1, string path2)
        {
            // A Windows-style path is joined with a backslash, as on Windows, also where the file
            // system's separator is '/' (Directory.CreateDirectory splits on backslashes only).
            if (DirectorySeparatorChar != '\\' && path1.IndexOf('\\') >= 0 && path2.Length > 0 && path2[0] != '/' && path2.IndexOf(':') < 0)
                return path1.EndsWith("\\") ? path1 + path2 : path1 + "\\" + path2;
            // Otherwise the framework rule applies: a rooted path2 replaces path1 entirely, and a
            // null argument throws.
            return System.IO.Path.Combine(path1, path2);
        }

        /// <summary>
        /// This method returns the directory information for the specified path string.
        /// </summary>
        /// <param name="path">The path of a file or directory</param>
        /// <returns>Everything before the last backslash in path, or an empty string if path contains no backslash</returns>
        public static string GetDirectoryName(string path)
        {
            // Splits on backslash only, so '/' is not treated as a separator here. Examples:
            // "C:\a\b.txt" gives "C:\a", "C:\a\" gives "C:\a", "C:\x" gives "C:" with no trailing
            // backslash, and both "name.txt" and "" give "".
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            string[] folders = path.Split('\\');
            for (int i = 0; i < folders.Length - 1; i++)
            {
                sb.Append(folders[i]);
                // A separator goes only between kept parts, never after the last one.
                if(i < folders.Length - 2)
                    sb.Append(@"\");
            }

            return sb.ToString();
        }

        /// <summary>
        /// This method returns the extension of a supplied path string.
        /// </summary>
        /// <param name="path">The path string from which to get the extension</param>
        /// <returns>The extension of the supplied path</returns>
        public static string GetExtension(string path)
        {
            return System.IO.Path.GetExtension(path);
        }

        /// <summary>
        /// This method returns the file name and extension of a specified path string.
        /// </summary>
        /// <param name="path">The path string from which to obtain the file name and extension</param>
        /// <returns>The characters after the last directory character in path. If the last character of path is a directory 
        /// or volume separator character, this method returns System.String.Empty</returns>
        public static string GetFileName(string path)
        {
            return System.IO.Path.GetFileName(path);
        }

        /// <summary>
        /// This method returns the file name of the specified path string without the extension.
        /// </summary>
        /// <param name="path">The path string from which to obtain the file name</param>
        /// <returns>The string returned by GetFileName, minus the last period (.) and all characters following it</returns>
        public static string GetFileNameWithoutExtension(string path)
        {
            return System.IO.Path.GetFileNameWithoutExtension(path);
        }

        /// <summary>
        /// This method will return a correct array of all the characters that are not allowed in file names.
        /// </summary>
        /// <returns>An array of characters that are not allowed in file names</returns>
        public static char[] GetInvalidFileNameChars()
        {
            return System.IO.Path.GetInvalidFileNameChars();
        }

        /// <summary>
        /// This method will return a correct array of all the characters that are not allowed in path names.
        /// </summary>
        /// <returns>An array of characters that are not allowed in path names</returns>
        public static char[] GetInvalidPathChars()
        {
            return System.IO.Path.GetInvalidPathChars();
        }

        /// <summary>
        /// This method gets the root drive of a specified path string.
        /// </summary>
        /// <param name="path">The path string from which to obtain the root directory. The path cannot contain any of the 
        /// characters defined in InvalidPathChars</param>
        /// <returns>The root of path. For example, "C:\" is returned for the path string "C:\MyDir\MySubDir" </returns>
        public static string GetPathRoot(string path)
        {
            // A drive path keeps its "C:\" root, which System.IO under Mono does not give.
            if (path.Length >= 2 && path[1] == ':')
                return string.Format("{0}\\", path.Substring(0, 2));
            // Paths with no drive letter, such as UNC paths or "\dir", use the framework rule.
            return System.IO.Path.GetPathRoot(path);
        }

        /// <summary>
        /// This method returns a random folder name or file name.
        /// </summary>
        /// <returns>A random folder name or file name</returns>
        public static string GetRandomFileName()
        {
            return System.IO.Path.GetRandomFileName();
        }

        /// <summary>
        /// This method creates a uniquely named, zero-byte temporary file on disk and returns the full path of that file.
        /// </summary>
        /// <returns>The full path of the temporary file</returns>
        public static string GetTempFileName()
        {
            return System.IO.Path.GetTempFileName();
        }

        /// <summary>
        /// This method returns the path of the current user's temporary folder.
        /// </summary>
        /// <returns>The path to the temporary folder, ending with a backslash.</returns>
        public static string GetTempPath()
        {
            return System.IO.Path.GetTempPath();
        }

        /// <summary>
        /// This method determines whether a path includes a file name extension.
        /// </summary>
        /// <param name="path">The path to search for an extension</param>
        /// <returns>true if the characters that follow the last directory separator (\\ or /) or volume separator (:) in the path include 
        /// a period (.) followed by one or more characters; otherwise, false. Note that a trailing period is not taken into account,
        /// for example, (c:\\dir\\dir.\\) returns false.</returns>
        public static bool HasExtension(string path)
        {
            return System.IO.Path.HasExtension(path);
        }

        /// <summary>
        /// This method returns a value indicating whether the specified path string contains a root.
        /// </summary>
        /// <param name="path">The path to test</param>
        /// <returns>true if path contains a root; otherwise, false.</returns>
        public static bool IsPathRooted(string path)
        {
            return System.IO.Path.IsPathRooted(path);
        }

        /// <summary>
        /// This method makes a path string unicode. This adds the necessary characters (strings) to the front of the string
        /// to point to the unicode string.
        /// </summary>
        /// <param name="path">The path to add unicode to</param>
        /// <returns>The unicode path string</returns>
        public static string MakeUnicode(string path)
        {
            // Added unconditionally. The prefix turns off Win32 path normalization, so the path
            // should be absolute and use backslashes; "." and ".." segments are not resolved.
            return @"\\?\" + path;
        }        

        /// <summary>
        /// The path for a library that opens files itself rather than through kernel32 (SQLite):
        /// where the file system has no drive letters, the drive letter's root is the file
        /// system's, as in the kernel32 stand-in, and backslashes are the file system's separator.
        /// </summary>
        public static string GetNativePath(string path)
        {
            // Where the separator is already '\', the path is returned unchanged.
            if (DirectorySeparatorChar == '\\')
            {
                return path;
            }
            // Drops a drive prefix and swaps backslashes for '/'. Examples: "C:\data\x.s3db"
            // becomes "/data/x.s3db", and "dir\x.s3db" becomes "dir/x.s3db".
            return (path.Length < 2 || path[1] != ':' ? path : path.Substring(2)).Replace('\\', '/');
        }
    }
}
