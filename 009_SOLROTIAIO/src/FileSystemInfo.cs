using System;
using SOLROTIA.Logging;

namespace SOLROTIA.IO
{
	/// <summary>
	/// Snapshot of a path's attributes, times and size, read once at construction. Getters return
	/// the snapshot until Refresh.
	/// </summary>
	[Serializable]
    public abstract class FileSystemInfo
    {
        protected string _fullPath;
        protected DateTime _creationTime;
        protected bool _exists;
        /// <summary>
        /// Stays -1 when the path could not be read.
        /// </summary>
        protected long _length = -1;
        protected bool _isReadOnly;
        protected DateTime _lastAccessTime;
        protected DateTime _lastWriteTime;
        protected FileAttributes _attributes;

        abstract public bool Exists
        {
            get;
        }

        /// <summary>
        /// Leaves _fullPath null and performs no lookup.
        /// </summary>
        public FileSystemInfo()
        {

        }
        protected FileSystemInfo(string path)
        {
            _fullPath = path;
            Initialize();
        }

        protected void Initialize()
        {
            _WIN32_FILE_ATTRIBUTE_DATA fileData;

            // On failure only _exists is set to false. The other fields keep earlier values, so a
            // Refresh on a deleted path still shows the old times and length.
            bool retVal = Win32.GetFileAttributesEx(_fullPath, FileInfoLevels.Standard, out fileData);
            if (retVal == true)
            {
                // The high 32 bits are shifted into place and the low half is added, giving the
                // tick count. FromFileTime converts it to local time.
                long high = ((long)fileData.CreationTime.dwHighDateTime << 32);
                _creationTime = DateTime.FromFileTime(high + fileData.CreationTime.dwLowDateTime);
                high = ((long)fileData.LastAccessTime.dwHighDateTime << 32);
                _lastAccessTime = DateTime.FromFileTime(high + fileData.LastAccessTime.dwLowDateTime);
                high = ((long)fileData.LastWriteTime.dwHighDateTime << 32);
                _lastWriteTime = DateTime.FromFileTime(high + fileData.LastWriteTime.dwLowDateTime);
                _exists = true;
                _attributes = fileData.FileAttributes;
                // Example: FileSizeHigh 1 and FileSizeLow 5 give 4294967301 bytes.
                _length = ((long)fileData.FileSizeHigh * 4294967296L) + fileData.FileSizeLow;
            }
            else
            {
                _exists = false;
            }
        }

        public long Length
        {
            get
            {
                return _length;
            }
        }

        public FileAttributes Attributes
        {
            get
            {
                return _attributes;
            }
            set
            {
                // The getter keeps returning the value captured at construction until Refresh.
                File.SetAttributes(this.FullName, value);
            }
        }

        /// <summary>
        /// Gets the creation time of the current FileSystemInfo object.
        /// </summary>
        public System.DateTime CreationTime
        {
            get
            {
                return _creationTime;
            }
        }

        /// <summary>
        /// Gets the creation time, in coordinated universal time (UTC), of the current FileSystemInfo object.
        /// </summary>
        public System.DateTime CreationTimeUtc
        {
            get
            {
                // Converts the local time produced by FromFileTime back to UTC.
                return this.CreationTime.ToUniversalTime();
            }
        }

        /// <summary>
        /// Gets the string representing the extension part of the file.
        /// </summary>
        public string Extension
        {
            get
            {
                return Path.GetExtension(_fullPath);
            }
        }
        public virtual string FullName
        {
            get
            {
                return _fullPath;
            }
        }

        /// <summary>
        /// Gets or sets a value that determines whether the current file is read only.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                if ((_attributes & FileAttributes.ReadOnly) != FileAttributes.ReadOnly)
                {
                    return false;
                }
                return true;
            }
            set
            {
                // The current attributes are read so that other flags are kept. The IsReadOnly
                // getter uses the cached _attributes and does not see this change until Refresh.
                FileAttributes attributes = File.GetAttributes(_fullPath);
                File.SetAttributes(_fullPath, value ? attributes | FileAttributes.ReadOnly : attributes & ~FileAttributes.ReadOnly);
            }
        }

        /// <summary>
        /// Gets or sets the time the current file or directory was last accessed.
        /// </summary>
        public System.DateTime LastAccessTime
        {
            get
            {
                // Uses GetFileTime, which does nothing in this class. Unless a subclass overrides
                // it, the result is the current calendar's minimum date, not _lastAccessTime.
                System.DateTime createTime = System.Globalization.CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime;
                System.DateTime accessTime = System.Globalization.CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime;
                System.DateTime writeTime = System.Globalization.CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime;
                this.GetFileTime(ref createTime, ref accessTime, ref writeTime);
                return accessTime;
            }
        }

        /// <summary>
        /// Gets or sets the time, in coordinated universal time (UTC), that the current file or directory was last accessed.
        /// </summary>
        public System.DateTime LastAccessTimeUtc
        {
            get
            {
                return this.LastAccessTime.ToUniversalTime();
            }
        }

        /// <summary>
        /// Gets or sets the time when the current file or directory was last written to.
        /// </summary>
        public System.DateTime LastWriteTime
        {
            get
            {
                return _lastWriteTime;
            }
        }

        /// <summary>
        /// Gets the time, in coordinated universal time (UTC), when the current file or directory was last written to.
        /// </summary>
        public System.DateTime LastWriteTimeUtc
        {
            get
            {
                return this.LastWriteTime.ToUniversalTime();
            }
        }

        /// <summary>
        /// Gets the name of the file.
        /// </summary>
        public string Name
        {
            get
            {
                return Path.GetFileName(_fullPath);
            }
        }

        /// <summary>
        /// Deletes a file.
        /// </summary>
        /// <remarks>
        /// The DeleteFile function marks a file for deletion on close. 
        /// Therefore, the file deletion does not occur until the last handle to the file is closed. 
        /// Subsequent calls to CreateFile to open the file fail with error code ERROR_ACCESS_DENIED.
        /// </remarks>
        public virtual void Delete()
        {
            File.Delete(_fullPath);
        }

        protected virtual void GetFileTime(ref System.DateTime createTime, ref System.DateTime lastAccessTime, ref System.DateTime lastWriteTime)
        {
        }

        private bool IsDirectory(WIN32_FIND_DATA fileSystemData)
        {
            return fileSystemData.Name.Length == 0;
        }
        
        public void Refresh()
        {
            Initialize();
        }
    }
}
