/*
 * Describes a single file on top of FileSystemInfo, filling its cached fields from Win32 queries
 * and saving them to or restoring them from a fixed binary layout for IPersistedObject. The
 * writers, WriteData and GetObjectBytes, and the readers, the BinaryReader constructor and
 * Initialize(BinaryReader), must keep the same field order: attributes, creation time, exists,
 * path, read-only, access time, write time, length. FileInfoPool reuses instances and resets each
 * through Initialize(string) before handing it out.
 */
using System;
using System.IO;
using System.Security;
using SOLROTIA.IO.Persistence;

namespace SOLROTIA.IO
{
	[Serializable]
	public sealed class FileInfo : FileSystemInfo, IPersistedObject
	{
		public FileInfo ()
			: base ()
		{
		}

		public FileInfo (string fileName)
			: base (fileName)
		{
		}

		public DirectoryInfo Directory {
			get {
				return new DirectoryInfo (DirectoryName);
			}
		}

		public string DirectoryName {
			get {
				return Path.GetDirectoryName (_fullPath);
			}
		}

		public override void Delete ()
		{
			File.Delete (_fullPath);
		}

		public override bool Exists {
			get {
				return File.Exists (_fullPath);
			}
		}

		public UInt64 FRN {
			get {
				// Opens the file on every read, so each access costs Win32 calls and gives 0 when
				// the file cannot be opened.
				return GetFileID ();
			}
		}

		public UInt64 GetFileID ()
		{
			Microsoft.Win32.SafeHandles.SafeFileHandle handle = null;
			try {
				handle = File.CreateOrOpenFile (_fullPath, FileMode.Open, FileAccess.Read, FileShare.All);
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
		/// Fills the three times from the file's FILETIME values, each joined as high &lt;&lt; 32 |
		/// low. An access, access-violation or missing-file failure leaves the ref arguments as
		/// passed in, and any opened handle is disposed in finally.
		/// </summary>
		protected override void GetFileTime (ref DateTime createTime, ref DateTime lastAccessTime, ref DateTime lastWriteTime)
		{
			Microsoft.Win32.SafeHandles.SafeFileHandle handle = null;

			try {
				handle = File.CreateOrOpenFile (_fullPath, FileMode.Open, FileAccess.Read, FileShare.All);
				FileSystemError.Handle (handle);
				FileTime tempCreationTime = new FileTime ();
				FileTime tempLastAccessedTime = new FileTime ();
				FileTime tempLastWriteTime = new FileTime ();
				Win32.GetFileTime (handle, ref tempCreationTime, ref tempLastAccessedTime, ref tempLastWriteTime);
				createTime = DateTime.FromFileTime ((long)tempCreationTime.dwHighDateTime << 32 | tempCreationTime.dwLowDateTime);
				lastAccessTime = DateTime.FromFileTime ((long)tempLastAccessedTime.dwHighDateTime << 32 | tempLastAccessedTime.dwLowDateTime);
				lastWriteTime = DateTime.FromFileTime ((long)tempLastWriteTime.dwHighDateTime << 32 | tempLastWriteTime.dwLowDateTime);
			} catch (UnauthorizedAccessException) {
			} catch (AccessViolationException) {
			} catch (FileNotFoundException) {
			} finally {
				if (handle != null) {
					handle.Dispose ();
				}
			}
		}

		public override string ToString ()
		{
			return _fullPath;
		}

		#region IPersistedObject
		/// <summary>
		/// Reads the fields in the order WriteData writes them; the base is first built with an
		/// empty path that _fullPath then replaces.
		/// </summary>
		public FileInfo (BinaryReader reader)
			: base (string.Empty)
		{
			_attributes = (FileAttributes)reader.ReadUInt32 ();
			_creationTime = DateTime.FromBinary (reader.ReadInt64 ());
			_exists = reader.ReadBoolean ();
			_fullPath = reader.ReadString ();
			_isReadOnly = reader.ReadBoolean ();
			_lastAccessTime = DateTime.FromBinary (reader.ReadInt64 ());
			_lastWriteTime = DateTime.FromBinary (reader.ReadInt64 ());
			_length = reader.ReadInt64 ();
		}

		public void WriteData (BinaryWriter writer)
		{
			writer.Write ((uint)_attributes);
			writer.Write (_creationTime.ToBinary ());
			writer.Write (_exists);
			writer.Write (_fullPath);
			writer.Write (_isReadOnly);
			writer.Write (_lastAccessTime.ToBinary ());
			writer.Write (_lastWriteTime.ToBinary ());
			writer.Write (_length);
		}

		public void Initialize (byte[] objectBytes)
		{
			// An empty array leaves the object unchanged.
			if (objectBytes.Length > 0) {
				using (Stream stream = new MemoryStream (objectBytes))
				using (BinaryReader reader = new BinaryReader (stream)) {
					Initialize (reader);
				}
			}
		}

		public void Initialize (BinaryReader reader)
		{
			_attributes = (FileAttributes)reader.ReadUInt32 ();
			_creationTime = DateTime.FromBinary (reader.ReadInt64 ());
			_exists = reader.ReadBoolean ();
			_fullPath = reader.ReadString ();
			_isReadOnly = reader.ReadBoolean ();
			_lastAccessTime = DateTime.FromBinary (reader.ReadInt64 ());
			_lastWriteTime = DateTime.FromBinary (reader.ReadInt64 ());
			_length = reader.ReadInt64 ();
		}

		public void Initialize (string fullPath)
		{
			_fullPath = fullPath;
			_attributes = 0;
			_creationTime = _lastAccessTime = _lastWriteTime = default (DateTime);
			_isReadOnly = false;
			// Clears state left from an earlier use, with length set to -1, before the
			// parameterless Initialize runs for the new path.
			_length = -1;
			Initialize ();
		}

		public byte[] GetObjectBytes ()
		{
			Byte[] bytes;
			using (MemoryStream stream = new MemoryStream ())
			using (BinaryWriter writer = new BinaryWriter (stream)) {
				writer.Write ((uint)_attributes);
				writer.Write (_creationTime.ToBinary ());
				writer.Write (_exists);
				writer.Write (_fullPath);
				writer.Write (_isReadOnly);
				writer.Write (_lastAccessTime.ToBinary ());
				writer.Write (_lastWriteTime.ToBinary ());
				writer.Write (_length);
				bytes = stream.ToArray ();
			}
			return bytes;
		}

		#endregion
	}

	public sealed class FileInfoPool
	{
		/// <summary>
		/// One pool shared by every caller through static members, constructed with 400.
		/// </summary>
		static ObjectPool<FileInfo> _pool = new ObjectPool<FileInfo> (400);

		public static FileInfo Get (string fullPath)
		{
			// A reused instance still holds the previous file's data until Initialize overwrites
			// it here.
			FileInfo fileInfo = Get ();
			fileInfo.Initialize (fullPath);

			return fileInfo;
		}

		static FileInfo Get ()
		{
			FileInfo fileInfo = _pool.Get ();
			// A null from the pool is replaced by a new instance.
			if (fileInfo == null) {
				fileInfo = new FileInfo ();
			}
			return fileInfo;
		}

		public static void Free (FileInfo item)
		{
			// Null items are ignored rather than handed to the pool.
			if (item != null) {
				_pool.Free (item);
			}
		}

		public static void LogStats ()
		{
			_pool.LogStats ();
		}
	}
}
