/*
 * Wraps Win32 file calls: paths go through Path.MakeUnicode, and after a failing call
 * FileSystemError.Handle turns the last Win32 error into a typed exception. Delete, Copy, Move and
 * opening a handle run inside ExecuteWithRetry, which repeats the action when that exception is an
 * UnauthorizedAccessException or SharingViolationException. The Open overloads get a
 * SafeFileHandle from CreateOrOpenFile and wrap it in a FileStream, and the size, time and
 * identifier helpers join the high and low 32-bit halves that Win32 reports. Directory.GetFiles
 * hands out EnumerableFilePath, whose enumerator walks files only.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using Microsoft.Win32.SafeHandles;

namespace SOLROTIA.IO
{
	public static class File
	{
		/// <summary>
		/// Number of attempts ExecuteWithRetry makes in total, counting the first one.
		/// </summary>
		const int _maxRetries = 5;

		public static bool Move (string sourceFileName, string destFileName)
		{
			return Move (sourceFileName, destFileName, null, false);
		}

		public static bool Move (string sourceFileName, string destFileName, bool replaceExisting)
		{
			return Move (sourceFileName, destFileName, null, replaceExisting);
		}

		public static void Delete (string path)
		{
			// A FileNotFoundException inside the action is swallowed, so deleting a missing file
			// does nothing and is not retried.
			ExecuteWithRetry (path, "delete", () => {
				try {
					string unicodePath = Path.MakeUnicode (path);
					if (!Win32.DeleteFile (unicodePath)) {
						FileSystemError.Handle ();
					}
				} catch(FileNotFoundException) {
				}
			});
		}

		public static FileStream Create (string path)
		{
			return Open (path, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
		}

		public static FileStream Open (string path, FileMode mode, FileAccess access, FileShare share)
		{
			// Append is opened as OpenOrCreate and the stream is then moved to its end, so writes
			// follow existing content and a missing file is created.
			bool shouldAppend = (mode == FileMode.Append);
			SafeFileHandle handle = CreateOrOpenFile (path, shouldAppend ? FileMode.OpenOrCreate : mode, access, share);
			// The FileStream takes over the handle, so closing the stream closes the file.
			FileStream fileStream = new FileStream (handle, Convert.FileAccess (access));
			if (shouldAppend) {
				fileStream.Seek (0, SeekOrigin.End);
			}
			return fileStream;
		}

		public static NoOSBufferingFileStream OpenForSmallWritesNB (string path, byte[] ourBuffer)
		{
		    return new NoOSBufferingFileStream (path, ourBuffer, false);
		}

		public static NoOSBufferingFileStream OpenForLargeWritesNB (string path)
		{
		    return new NoOSBufferingFileStream (path, false);
		}

		public static Stream OpenReadNB (string path)
		{
		    return new NoOSBufferingFileStream (path, true);
		}

		public static void Copy (string sourceFileName, string destFileName)
		{
			Copy (sourceFileName, destFileName, null);
		}

		public static void Copy (string sourceFileName, string destFileName, bool overwrite)
		{
			Copy (sourceFileName, destFileName, overwrite, null);
		}

		static void Copy (string sourceFileName, string destFileName, CopyProgressRoutine callback)
		{
			Copy (sourceFileName, destFileName, false, callback);
		}

		static void Copy (string sourceFileName, string destFileName, bool overwrite, CopyProgressRoutine callback)
		{
			ExecuteWithRetry (sourceFileName, "copy", () => {
				string win32CompDisSrc = Path.MakeUnicode (sourceFileName);
				string win32CompDisDst = Path.MakeUnicode (destFileName);
				// cancel is passed by reference for CopyFileEx to watch; nothing here sets it.
				int cancel = 0;

				int flags = overwrite ? 0 : 0x1;  // COPY_FILE_FAIL_IF_EXISTS

				if (Environment.OSVersion.Version.Major > 5) {
					flags |= 0x1000;  // COPY_FILE_NO_BUFFERING
				}

				if (!Win32.CopyFileEx (win32CompDisSrc, win32CompDisDst, callback, IntPtr.Zero, ref cancel, (FileCopyFlags)flags)) {
					FileSystemError.Handle ();
				}
			});
		}

		public static bool Exists (string path)
		{
			string unicodePath = Path.MakeUnicode (path);
			int answer = Win32.GetFileAttributes (unicodePath);
			return (answer != -1);
		}

		public static FileAttributes GetAttributes (string path)
		{
			return (FileAttributes)Win32.GetFileAttributes (path);
		}

		public static long GetLength (string path)
		{
			_WIN32_FILE_ATTRIBUTE_DATA fad;
			Win32.GetFileAttributesEx (path, FileInfoLevels.Standard, out fad);
			// The halves are joined as high * 2^32 + low: high 1 and low 5 give 4294967301 bytes.
			return fad.FileSizeHigh * 4294967296L + (fad.FileSizeLow);
		}

		public static long GetSizeOnDisk (string path, long clusterSize)
		{
			return GetSizeOnDisk (File.GetLength (path), clusterSize);
		}

		public static long GetSizeOnDisk (long length, long clusterSize)
		{
			if (length <= 0)
				return 0;

			// Rounds up to whole clusters: 5000 bytes with 4096-byte clusters gives (5000 + 4095)
			// / 4096 = 2 clusters, so 8192 bytes, while 4096 stays 4096. A zero clusterSize would
			// divide by zero, so callers must pass a positive size.
			return ((length + clusterSize - 1) / clusterSize) * clusterSize;
		}

		public static long GetCreationDateTicks (string path)
		{
			_WIN32_FILE_ATTRIBUTE_DATA fad;
			Win32.GetFileAttributesEx (path, FileInfoLevels.Standard, out fad);
			long temp1 = ((long)fad.CreationTime.dwHighDateTime << 32);
			// Returns the raw 64-bit FILETIME value rather than DateTime ticks;
			// FileInfo.GetFileTime converts the same kind of value with DateTime.FromFileTime.
			return (temp1 + fad.CreationTime.dwLowDateTime);
		}

		public static UInt64 GetFileIdentifier (SafeFileHandle handle)
		{
			BY_HANDLE_FILE_INFORMATION fileInfo;
			Win32.GetFileInformationByHandle (handle, out fileInfo);
			ulong high = ((ulong)fileInfo.FileIndexHigh) << 32;
			// The high half of the file index is shifted up 32 bits and added to the low half to
			// form one identifier.
			return high + fileInfo.FileIndexLow;
		}

		public static UInt64 GetFileID (string path)
		{
			SafeFileHandle handle = null;
			try {
				handle = File.CreateOrOpenFile (path, FileMode.Open, FileAccess.Read, FileShare.All);
				FileSystemError.Handle (handle);
				return File.GetFileIdentifier (handle);
			} catch (Exception) {
				return 0;
			} finally {
				if (handle != null) {
					handle.Dispose ();
				}
			}
		}

		/// <summary>
		/// Turns a file reference number into a name: it opens root, puts the 8-byte number into a
		/// UNICODE_STRING buffer and calls NtCreateFile with FILE_OPEN_BY_FILE_ID relative to the
		/// root handle, so the buffer is taken as a file ID rather than a name. The opened file is
		/// then queried for FileNameInformation.
		/// </summary>
		public static string GetPathFromFileReference (ulong frn, string root)
		{
			uint FILE_OPEN = 0x00000001;
			uint FILE_OPEN_BY_FILE_ID = 0x00002000;
			uint FILE_OPEN_FOR_BACKUP_INTENT = 0x00004000;
			uint OBJ_CASE_INSENSITIVE = 0x00000040;

			string longRoot = Path.MakeUnicode (root);
			SafeHandle hFolder = Win32.CreateFile (longRoot,
				                     FileAccess.Read,
				                     FileShare.ReadWrite,
				                     new IntPtr (0),
				                     FileMode.OpenOrCreate,
				                     FileAttributes.Hidden,
				                     new IntPtr (0));
			if (hFolder.IsInvalid) {
				FileSystemError.Handle ();
			}


			long create_size = 0;
			UNICODE_STRING fileName;
			OBJECT_ATTRIBUTES objectAttribs = new OBJECT_ATTRIBUTES ();
			IO_STATUS_BLOCK ioblock = new IO_STATUS_BLOCK ();
			SafeFileHandle FileHandle;

			IntPtr ptrInfo = Marshal.AllocHGlobal (4096);
			IntPtr ptrBuf = Marshal.AllocHGlobal (8);
			IntPtr ptrUS = Marshal.AllocHGlobal (Marshal.SizeOf (objectAttribs));

			Marshal.WriteInt64 (ptrBuf, (long)frn);

			// UNICODE_STRING lengths are byte counts, here 8 for the 64-bit reference.
			fileName.Length = 8;
			fileName.MaximumLength = 8;
			fileName.Buffer = ptrBuf;

			Marshal.StructureToPtr (fileName, ptrUS, true);

			objectAttribs.Length = System.Convert.ToInt32 (Marshal.SizeOf (objectAttribs));
			objectAttribs.ObjectName = ptrUS;
			objectAttribs.RootDirectory = hFolder;
			objectAttribs.Attributes = OBJ_CASE_INSENSITIVE;
			objectAttribs.SecurityDescriptor = (System.IntPtr)0;
			objectAttribs.SecurityQualityOfService = (System.IntPtr)0;

			string filepath = string.Empty;
			int iRc =
				Win32.NtCreateFile (out FileHandle,
				FileAccess.Read,
				ref objectAttribs,
				ref ioblock,
				ref create_size,
				System.Convert.ToUInt32 (0),
				FileShare.ReadWrite,
				FILE_OPEN,
				FILE_OPEN_BY_FILE_ID | FILE_OPEN_FOR_BACKUP_INTENT,
				(IntPtr)0,
				System.Convert.ToUInt32 (0));
			if (iRc == 0) {
				iRc = Win32.NtQueryInformationFile (FileHandle,
					ref ioblock,
					ptrInfo,
					4096,
					FILE_INFORMATION_CLASS.FileNameInformation);
				// The information buffer starts with a 4-byte name length in bytes and the UTF-16
				// name follows at offset 4, so the length is halved to get characters: 24 bytes
				// give 12 characters.
				int iLen = Marshal.ReadInt32 (ptrInfo, 0);
				// The pointer is widened to long so the full address is kept in any process.
				filepath = Marshal.PtrToStringUni (new IntPtr (ptrInfo.ToInt64 () + 4), iLen / 2);

				Marshal.FreeHGlobal (ptrInfo);
				Marshal.FreeHGlobal (ptrUS);
				Marshal.FreeHGlobal (ptrBuf);
				return filepath;
			} else {
				int gle = Marshal.GetLastWin32Error ();
				Marshal.FreeHGlobal (ptrInfo);
				Marshal.FreeHGlobal (ptrUS);
				Marshal.FreeHGlobal (ptrBuf);
                // These codes give an empty string instead of an exception; any other code throws
                // with the code in its message.
                if (gle == 127 // Procedure not found
                    || gle == 0 // No error.
                    || gle == 183)  // ERROR_ALREADY_EXISTS
				{
					return string.Empty;
				}
				throw new Exception ("Error getting path from FRN: " + gle);
			}
		}

		/// <summary>
		/// handle is assigned inside the retried action, so the one returned is from the last
		/// attempt; an invalid handle makes FileSystemError.Handle throw, which is what triggers a
		/// retry or reaches the caller.
		/// </summary>
		internal static SafeFileHandle CreateOrOpenFile (string fileName, FileMode fileMode, FileAccess fileAccess, FileShare fileShare)
		{
			SafeFileHandle handle = null;

			ExecuteWithRetry (fileName, "CreateOrOpenFile", () => {
				string unicodePath = Path.MakeUnicode (fileName);

				handle = Win32.CreateFile (unicodePath, fileAccess, fileShare, IntPtr.Zero, fileMode,
											FileAttributes.SequentialScan,
											IntPtr.Zero);
				FileSystemError.Handle (handle);
			});

			return handle;
		}

		static bool Move (string sourceFileName, string destFileName, CopyProgressRoutine callback, bool replaceExisting)
		{
			bool moved = false;
			// moved holds the result of the last attempt, and WriteThrough makes the call return
			// only once the move has been carried out on disk.
			ExecuteWithRetry (sourceFileName, "move", () => {
				IntPtr lpData = IntPtr.Zero;
				FileMoveOptions flags = FileMoveOptions.WriteThrough;
				if (replaceExisting) {
					flags |= FileMoveOptions.ReplaceExisting;
				}
				moved = Win32.MoveFileWithProgress (sourceFileName, destFileName, callback, lpData, flags);
			});
			// A false result does not throw inside the action, so no retry follows it; the error
			// is raised here instead, and false is returned only when the last error is 0 or 1235,
			// which Handle lets pass.
			if (!moved) {
				FileSystemError.Handle ();
			}
			return moved;
		}

		public static FileStream Open (string path, FileMode mode)
		{
			return Open (path, mode, FileAccess.ReadWrite, FileShare.ReadWrite);
		}

		public static FileStream Open (string path, FileMode mode, FileAccess access)
		{
			return Open (path, mode, access, FileShare.ReadWrite);
		}

		public static FileStream OpenRead (string path)
		{
			return Open (path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
		}

		public static FileStream OpenWrite (string path)
		{
			return Open (path, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
		}

		public static void SetAttributes (string path, FileAttributes fileAttributes)
		{
			Win32.SetFileAttributes (path, System.Convert.ToUInt32 (fileAttributes));
		}

		internal static void ExecuteWithRetry (string fileName, string operation, Action functionToExecute)
		{
			int numTries = 0;
			// numTries is raised before each attempt, so the fifth failure sees 5 and throws a new
			// exception naming the operation, the attempt count and the file; other exception
			// types leave at once, and an attempt without an exception ends the loop.
			while (numTries++ < _maxRetries) {
				try {
					functionToExecute ();
				} catch (UnauthorizedAccessException) {
					if (numTries >= _maxRetries) {
						throw new UnauthorizedAccessException (string.Format ("Unable to do file {0} after {1} attempts.  FileName: {2}", operation, _maxRetries, fileName));
					}
					// Pauses 847 ms before the next attempt, and 821 ms after a sharing violation.
					Thread.Sleep (847);
					continue;
				} catch (SharingViolationException) {
					if (numTries >= _maxRetries) {
						throw new SharingViolationException (string.Format ("Unable to do file {0} after {1} attempts.  FileName: {2}", operation, _maxRetries, fileName));
					}
					Thread.Sleep (821);
					continue;
				}
				break;
			}
		}
	}

	/// <summary>
	/// Lazy sequence of full file paths under a path; each enumeration creates a new
	/// FilePathEnumerator and with it a new EnumerationHelper in FileOnly mode.
	/// </summary>
	public class EnumerableFilePath : System.Collections.Generic.IEnumerable<string>
	{
		string _path;
		string _searchPattern;

		public EnumerableFilePath (string path, string searchPattern)
		{
			_path = path;
			_searchPattern = searchPattern;
		}

		System.Collections.Generic.IEnumerator<string> System.Collections.Generic.IEnumerable<string>.GetEnumerator ()
		{
			return new FilePathEnumerator (_path, _searchPattern);
		}

		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator ()
		{
			return new FilePathEnumerator (_path, _searchPattern);
		}
	}

	public class FilePathEnumerator : System.Collections.Generic.IEnumerator<string>
	{
		EnumerationHelper _helper;

		public FilePathEnumerator (string path, string searchPattern)
		{
			_helper = new EnumerationHelper (path, searchPattern, EnumerationMode.FileOnly);
		}

		string System.Collections.Generic.IEnumerator<string>.Current {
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
