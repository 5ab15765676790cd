/*
 * Measures, creates, deletes, lists and checks directories by calling Win32 functions on paths
 * passed through Path.MakeUnicode, and throws through FileSystemError.Handle when a call fails.
 * The size walks recurse into every subdirectory, calling perfwait once per 1000 files and
 * checkCancel to stop early. An IOException ends the walk of that directory and returns the sum
 * reached so far. Listing is lazy: GetDirectories and GetFiles return enumerable wrappers whose
 * enumerators drive an EnumerationHelper, with a new helper made for each enumeration.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SOLROTIA.IO;

namespace SOLROTIA.IO
{
	public static class Directory
	{
		/// <summary>
		/// Sums the lengths of the files under dirInfo, first its own files and then each
		/// subdirectory through a recursive call with the same callbacks; a missing directory gives
		/// 0.
		/// </summary>
		public static long GetDirSize (DirectoryInfo dirInfo, Func<bool> checkCancel, Action perfwait)
		{
			int loopCountCancelCheck = 0;

			long fileLengthSum = 0;
			if (dirInfo.Exists) {
				try {
					IEnumerable<string> filesInDir = dirInfo.GetFiles ();
					foreach (string file in filesInDir) {
						// The counter is tested before it is incremented, so perfwait runs on the
						// first file and then on files 1001, 2001 and so on, while checkCancel
						// runs on every file.
						if (loopCountCancelCheck++ % 1000 == 0) {
							perfwait ();
						}
						if (checkCancel ()) {
							break;
						}
						fileLengthSum += File.GetLength (file);
					}

					IEnumerable<DirectoryInfo> dirsInDir = dirInfo.GetDirectoriesInfo ();
					foreach (DirectoryInfo subDirInfo in dirsInDir) {
						if (checkCancel ()) {
							break;
						}
						fileLengthSum += GetDirSize (subDirInfo, checkCancel, perfwait);
					}
				} catch (IOException) {
				}
			}

			return fileLengthSum;
		}

		/// <summary>
		/// Same walk as GetDirSize but on path strings, adding each file's length rounded up to
		/// whole clusters by File.GetSizeOnDisk, so clusterSize must be above zero.
		/// </summary>
		public static long GetStorageSizeOnDisk (string dir, long clusterSize, Func<bool> checkCancel, Action perfwait)
		{
			long fileLengthSum = 0;
			int loopCountCancelCheck = 0;

			if (Exists (dir)) {
				try {
					IEnumerable<string> filesInDir = GetFiles (dir);
					foreach (string file in filesInDir) {
						// Here checkCancel is asked only together with perfwait, once per 1000
						// files, so a cancel may go unnoticed for up to 999 more files in this
						// loop; the subdirectory loop still checks before each recursion.
						if (loopCountCancelCheck++ % 1000 == 0) {
							perfwait ();
							if (checkCancel ()) {
								break;
							}
						}
						fileLengthSum += File.GetSizeOnDisk (file, clusterSize);
					}

					IEnumerable<string> dirsInDir = GetDirectories (dir);
					foreach (string subDir in dirsInDir) {
						if (checkCancel ()) {
							break;
						}
						fileLengthSum += GetStorageSizeOnDisk (subDir, clusterSize, checkCancel, perfwait);
					}
				} catch (IOException) {
				}
			}

			return fileLengthSum;
		}

		// Create directory structure.  Adheres to paths in Unicode format.
		public static DirectoryInfo CreateDirectory (string path)
		{
			ValidatePath (path);

			// A path with no backslash gives a single segment and is returned as a DirectoryInfo
			// without creating anything.
			string[] dirs = path.Split ('\\');
			if (dirs.Length <= 1) {
				return new DirectoryInfo (path);
			}

			// Only the first segment is converted and later segments are appended to it, so for
			// C:\a\b the levels tested or created are the converted C: plus \a, then \a\b, parent
			// before child.
			string accum = Path.MakeUnicode (dirs [0]);
			for (int i = 1; i < dirs.Length; i++) {
				accum += "\\" + dirs [i];
				// accum is already in converted form, so the check that skips MakeUnicode is used;
				// existing levels are passed over and only missing ones are created.
				if (UnicodePathExists (accum)) {
					continue;
				}
				if (!Win32.CreateDirectory (accum, IntPtr.Zero))
				{
					FileSystemError.Handle ();
				}
			}
			return new DirectoryInfo (accum);
		}

		public static void Delete (string path)
		{
			ValidatePath (path);

			// Path has to be in unicode format.
			string unicodePath = Path.MakeUnicode (path);

			// Win32 function returns a bool for success / failure.
			if (!Win32.RemoveDirectory (unicodePath)) {
				FileSystemError.Handle ();
			}
		}

		/// <summary>
		/// Removes files first, then each subdirectory by recursing through DeleteSubDirectories,
		/// and only then the directory itself, because RemoveDirectory removes only an empty
		/// directory.
		/// </summary>
		public static void Delete (string path, bool recursive)
		{
			ValidatePath (path);

			DeleteFiles (path, "*");
			DeleteSubDirectories (path, "*");
			// Force GC for SafeFileHandles still in use on paths to delete.
			GC.Collect ();
			GC.WaitForPendingFinalizers ();
			Delete (path);
		}

		static void DeleteFiles (string path, string pattern)
		{
			ValidatePath (path);

			foreach (string file in GetFiles (path, pattern)) {
				File.Delete (file);
			}
		}

		static void DeleteSubDirectories (string path, string pattern)
		{
			ValidatePath (path);

			foreach (string subDir in GetDirectories (path, pattern)) {
				Delete (subDir, true);
			}
		}

		public static bool Exists (string path)
		{
			// The trailing backslash is added so a path given with or without it is queried in the
			// same form.
			if (!path.EndsWith ("\\")) {
				path += "\\";
			}
			string unicodePath = Path.MakeUnicode (path);
			int answer = Win32.GetFileAttributes (unicodePath);
			// -1 means the attribute query failed, as for a missing path; a path that exists as a
			// file fails the Directory bit test and also gives false.
			return (answer != -1 && (answer & (int)System.IO.FileAttributes.Directory) == (int)System.IO.FileAttributes.Directory);
		}

		static bool UnicodePathExists (string path)
		{
			if (!path.EndsWith ("\\")) {
				path += "\\";
			}
			int answer = Win32.GetFileAttributes (path);
			return (answer != -1 && (answer & (int)System.IO.FileAttributes.Directory) == (int)System.IO.FileAttributes.Directory);
		}

		public static EnumerableDirectoryPath GetDirectories (string path)
		{
			return GetDirectories (path, String.Empty);
		}

		public static EnumerableDirectoryPath GetDirectories (string path, string searchPattern)
		{
			return new EnumerableDirectoryPath (path, searchPattern);
		}

		public static int GetSubDirectoryCount (string path, string searchPattern)
		{
			int count = 0;
			IEnumerable<string> dirs = Directory.GetDirectories (path, searchPattern);
			foreach (string file in dirs) {
				count++;
			}
			return count;
		}

		public static EnumerableFilePath GetFiles (string path)
		{
			return GetFiles (path, String.Empty);
		}

		public static EnumerableFilePath GetFiles (string path, string searchPattern)
		{
			return new EnumerableFilePath (path, searchPattern);
		}

		public static int GetFileCount (string path, string searchPattern)
		{
			int count = 0;
			IEnumerable<string> files = Directory.GetFiles (path, searchPattern);
			foreach (string file in files) {
				count++;
			}
			return count;
		}

		public static string GetParent (string path)
		{
			// For C:\a\b the last separator is at index 4 and C:\a is returned; a path with no
			// separator, or of three characters or fewer such as C:\, comes back unchanged.
			int index = path.LastIndexOf (System.IO.Path.DirectorySeparatorChar);
			if (index == -1 || path.Length <= 3)
				return path;

			return path.Substring (0, index);
		}

		static void ValidatePath (string path)
		{
			// Null, empty, a leading colon or any character from Path.GetInvalidPathChars gives
			// ArgumentException.
			if (String.IsNullOrEmpty (path) || path [0] == ':') {
				throw new ArgumentException ();
			}
			char[] invalidChars = Path.GetInvalidPathChars ();
			foreach (char invalidChar in invalidChars) {
				if (path.Contains (invalidChar)) {
					throw new ArgumentException ();
				}
			}
			// A colon after index 1, as in C:\a:b, gives NotSupportedException, so a colon is
			// accepted only as the drive separator.
			if (path.LastIndexOf (':') > 1) {
				throw new NotSupportedException ();
			}
			// A two-character path such as a bare C: is rejected, so CreateDirectory and Delete
			// need at least a root like C:\.
			if (path.Length == 2) {
				throw new ArgumentException ();
			}
		}

	}

	/// <summary>
	/// Lazy sequence of DirectoryInfo objects for the subdirectories of a path; each GetEnumerator
	/// call starts a fresh enumeration.
	/// </summary>
	public class EnumerableDirectoryInfo : IEnumerable<DirectoryInfo>
	{
		string _path;
		string _searchPattern;

		public EnumerableDirectoryInfo (string path, string searchPattern)
		{
			_path = path;
			_searchPattern = searchPattern;
		}

		IEnumerator<DirectoryInfo> IEnumerable<DirectoryInfo>.GetEnumerator ()
		{
			return new DirectoryInfoEnumerator (_path, _searchPattern);
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator ()
		{
			return new DirectoryInfoEnumerator (_path, _searchPattern);
		}
	}

	public class DirectoryInfoEnumerator : IEnumerator<DirectoryInfo>
	{
		EnumerationHelper _helper;

		public DirectoryInfoEnumerator (string path, string searchPattern)
		{
			_helper = new EnumerationHelper (path, searchPattern, EnumerationMode.DirectoryOnly);
		}

		/// <summary>
		/// A new DirectoryInfo is built from the helper's current full path on every read of
		/// Current.
		/// </summary>
		DirectoryInfo IEnumerator<DirectoryInfo>.Current {
			get {
				return new DirectoryInfo (_helper.FullPath);
			}
		}

		void IDisposable.Dispose ()
		{
			_helper.Dispose (true);
		}

		object System.Collections.IEnumerator.Current {
			get {
				return new DirectoryInfo (_helper.FullPath);
			}
		}

		bool System.Collections.IEnumerator.MoveNext ()
		{
			return _helper.MoveNext ();
		}

		void System.Collections.IEnumerator.Reset ()
		{
			_helper.Reset ();
		}
	}

	public class EnumerableDirectoryPath : IEnumerable<string>
	{
		string _path;
		string _searchPattern;

		public EnumerableDirectoryPath (string path, string searchPattern)
		{
			_path = path;
			_searchPattern = searchPattern;
		}

		IEnumerator<string> IEnumerable<string>.GetEnumerator ()
		{
			return new DirectoryPathEnumerator (_path, _searchPattern);
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator ()
		{
			return new DirectoryPathEnumerator (_path, _searchPattern);
		}
	}

	public class DirectoryPathEnumerator : IEnumerator<string>
	{
		EnumerationHelper _helper;

		public DirectoryPathEnumerator (string path, string searchPattern)
		{
			_helper = new EnumerationHelper (path, searchPattern, EnumerationMode.DirectoryOnly);
		}

		string IEnumerator<string>.Current {
			get {
				return _helper.FullPath;
			}
		}

		void IDisposable.Dispose ()
		{
			_helper.Dispose (true);
		}

		object System.Collections.IEnumerator.Current {
			get {
				return _helper.FullPath;
			}
		}

		bool System.Collections.IEnumerator.MoveNext ()
		{
			return _helper.MoveNext ();
		}

		void System.Collections.IEnumerator.Reset ()
		{
			_helper.Reset ();
		}
	}
}
