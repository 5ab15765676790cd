using System;
using System.Runtime.InteropServices.ComTypes;

namespace SOLROTIA.IO
{
	/// <summary>
	/// Wraps a directory path. Attributes and times are captured once by the base constructor and
	/// change only through Refresh.
	/// </summary>
	public sealed class DirectoryInfo : FileSystemInfo
	{
        public DirectoryInfo(string path) : base(path)
        {
        }
        
        /// <summary>
        /// Gets the parent directory of the specified path, or the directory itself if path is the root directory.
        /// </summary>
        public DirectoryInfo Parent
        {
            get
            {
                // Paths of three characters or fewer, such as C:\, keep their trailing separator,
                // so a root is never trimmed to C:.
                string path = _fullPath.Length > 3 ? _fullPath.TrimEnd(System.IO.Path.DirectorySeparatorChar) : _fullPath;
                int index = path.LastIndexOf(System.IO.Path.DirectorySeparatorChar);
                string root = System.IO.Path.GetPathRoot(path);
                // Examples: C:\a\b\ gives C:\a. C:\a has its separator at index 2, below the root
                // length 3, so it gives C:\. A root, or a path with no separator, returns itself.
                return index == -1 || _fullPath.Length <= 3 ?
                    new DirectoryInfo(_fullPath) : new DirectoryInfo(index < root.Length ? root : path.Substring(0, index));
            }
        }

        public DirectoryInfo Root
        {
            get
            {
                // For a relative path GetPathRoot returns an empty string, and for a null path it
                // returns null.
                return new DirectoryInfo(System.IO.Path.GetPathRoot(_fullPath));
            }
        }

        /// <summary>
        /// Creates a directory. If directory already exists, this method does nothing.
        /// </summary>
        public void Create()
        {
            Directory.CreateDirectory(_fullPath);
        }

        /// <summary>
        /// Creates or opens a subdirectory on the specified path.
        /// </summary>
        /// <param name="path"></param>
        public DirectoryInfo CreateSubdirectory(string path)
        {
            // If path is rooted, Path.Combine returns it unchanged, and that directory is created
            // instead of one under this directory.
            string combined = System.IO.Path.Combine(_fullPath, path);
            Directory.CreateDirectory(combined);
            return new DirectoryInfo(combined);
        }

        /// <summary>Deletes an empty directory.</summary>
        /// <param name="recursive">Indicates whether to delete subdirectories and files.</param>
        /// <exception cref="System.UnauthorizedAccessException">Access is denied (equivalent to ERROR_ACCESS_DENIED).</exception>
        /// <exception cref="System.IO.DirectoryNotFoundException">The directory to delete does not exist.</exception>
        /// <exception cref="System.IO.IOException">The directory is read-only or not empty.</exception>
        /// <exception cref="System.ArgumentException">Path is a zero-length string.</exception>
        /// <remarks>
        /// The RemoveDirectory function marks a directory for deletion on close. 
        /// Therefore, the directory is not removed until the last handle to the directory is closed.
        /// </remarks>
        public void Delete(bool recursive)
        {
            Directory.Delete(_fullPath, recursive);
		}

        /// <summary>Returns the subdirectories of the current directory.</summary>
        /// <returns>An array of Directory objects.</returns>
        /// <exception cref="T:System.IO.DirectoryNotFoundException">The path is invalid (for example, it is on an unmapped drive). </exception>
        public EnumerableDirectoryInfo GetDirectories()
        {
            // GetDirectories() and GetDirectoriesInfo() return the same enumeration; "*" matches
            // every entry.
            return new EnumerableDirectoryInfo(_fullPath, "*");
        }

        /// <summary>Returns an array of directories in the current directory that match the specified search pattern.</summary>
        /// <returns>An array of type Directory matching searchPattern</returns>
        /// <param name="searchPattern">The search string to match against the names of directories. This parameter can contain a combination of valid literal path and wildcard (* and ?) characters (see Remarks), but it doesn't support regular expressions. </param>
        /// <exception cref="T:System.IO.DirectoryNotFoundException">The path is invalid (for example, it is on an unmapped drive). </exception>
        public EnumerableDirectoryInfo GetDirectories(string searchPattern)
        {
            return new EnumerableDirectoryInfo(_fullPath, searchPattern);
        }

        /// <summary>Returns an array of directories in the current directory that match the specified search pattern.</summary>
        /// <returns>An array of type Directory matching searchPattern</returns>
        /// <param name="searchPattern">The search string to match against the names of directories. This parameter can contain a combination of valid literal path and wildcard (* and ?) characters (see Remarks), but it doesn't support regular expressions. </param>
        /// <exception cref="T:System.IO.DirectoryNotFoundException">The path is invalid (for example, it is on an unmapped drive). </exception>
        public EnumerableDirectoryInfo GetDirectories(string path, string searchPattern)
        {
            // Enumerates the path argument, not this instance's directory.
            return new EnumerableDirectoryInfo(path, searchPattern);
        }

        /// <summary>Returns the subdirectories of the current directory.</summary>
        /// <returns>An array of Directory objects.</returns>
        /// <exception cref="T:System.IO.DirectoryNotFoundException">The path is invalid (for example, it is on an unmapped drive). </exception>
        public EnumerableDirectoryInfo GetDirectoriesInfo()
        {
            return new EnumerableDirectoryInfo(_fullPath, "*");
        }

        /// <summary>Returns an array of directories in the current directory that match the specified search pattern.</summary>
        /// <returns>An array of type Directory matching searchPattern</returns>
        /// <param name="searchPattern">The search string to match against the names of directories. This parameter can contain a combination of valid literal path and wildcard (* and ?) characters (see Remarks), but it doesn't support regular expressions. </param>
        /// <exception cref="T:System.IO.DirectoryNotFoundException">The path is invalid (for example, it is on an unmapped drive). </exception>
        public EnumerableDirectoryInfo GetDirectoriesInfo(string searchPattern)
        {
            return new EnumerableDirectoryInfo(_fullPath, searchPattern);
        }

        public EnumerableDirectoryPath GetDirectoriesPath(string searchPattern)
        {
            return Directory.GetDirectories(_fullPath, searchPattern);
        }

        /// <summary>
        /// Returns a file list in the directory.
        /// </summary>
        /// <returns>An array of file names in the directory.</returns>
        public EnumerableFilePath GetFiles()
        {
            return new EnumerableFilePath(_fullPath, "*");
        }

        /// <summary>
        /// Returns a file list with the specified extension.
        /// </summary>
        /// <param name="searchPattern">The search filter. Directory name is not included. ex) *.txt</param>
        /// <returns>An array of file names containing the specified extension.</returns>
        public EnumerableFilePath GetFiles(string searchPattern)
        {
            return new EnumerableFilePath(_fullPath, searchPattern);
        }

        public EnumerableFilePath GetFiles(string path, string searchPattern)
        {
            // Enumerates the path argument, not this instance's directory.
            return new EnumerableFilePath(path, searchPattern);
        }

        public EnumerableFilePath GetFilesPath(string searchPattern)
        {
            // Returns the same result as GetFiles(searchPattern).
            return new EnumerableFilePath(_fullPath, searchPattern);
        }

        /// <summary>
        /// Returns the directory path of this instance.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return _fullPath;
        }

        /// <summary>
        /// Indicates whether a directory exists.
        /// </summary>
        public override bool Exists
        {
            get
            {
                // Queries on every call, unlike the attributes and times captured at construction.
                return Directory.Exists(_fullPath);
            }
        }
    }
}
