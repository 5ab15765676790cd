/*
 * Wraps the Win32 FindFirstFile/FindNextFile API as a forward-only enumerator over one directory
 * level, yielding either subdirectories or files depending on the mode. MoveNext starts the search
 * on its first call and continues it afterwards; after each true result, CurrentData and FullPath
 * describe the current entry. Entries that fail the mode filter, along with "." and "..", are
 * skipped inside the find loops. HandleError maps Win32 errors to exceptions, and most of these
 * are caught, logged and end the enumeration instead of reaching the caller. Dispose closes the
 * search handle.
 */
using System;
using System.Runtime.InteropServices;
using SOLROTIA.Logging;

namespace SOLROTIA.IO
{
    internal class EnumerationHelper : IDisposable
    {
        /// <summary>
        /// Search handle from FindFirstFile: Zero before a search starts and after disposal, -1
        /// when FindFirstFile failed.
        /// </summary>
        IntPtr _findHandle = IntPtr.Zero;
        internal static int FILE_ATTRIBUTE_DIRECTORY = 0x00000010;
        internal static IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        /// <summary>
        /// Set only after the first search finds a matching entry, so MoveNext keeps rerunning
        /// FindFirstFileObject until one does.
        /// </summary>
        private bool _enumerationStarted;
        /// <summary>
        /// True when CurrentData holds an entry that passed the mode filter; MoveNext returns this
        /// value.
        /// </summary>
        private bool _currentDataValid;

        /// <summary>
        /// Filled by the find calls and meaningful only while MoveNext's last result was true.
        /// </summary>
        public WIN32_FIND_DATA CurrentData;

        private string _path;
        private string _searchPattern;
        private EnumerationMode _enumerationMode;
        
        public string FullPath
        {
            get
            {
                // The engine's paths are Windows paths, so the separator is '\\' on every platform.
                if (!_path.EndsWith("\\"))
                {
                    // Example: _path "C:\logs" with name "a.txt" gives "C:\logs\a.txt", while a
                    // root such as "C:\" already ends with the separator and gives "C:\a.txt".
                    return _path + "\\" + CurrentData.Name;
                }
                else
                {
                    return _path + CurrentData.Name;
                }
            }
        }

        public EnumerationHelper(string path, string searchPattern, EnumerationMode enumerationMode)
        {
            _path = path;
            // A null or empty pattern matches every entry.
            _searchPattern = string.IsNullOrEmpty(searchPattern) ? "*" : searchPattern;
            _enumerationMode = enumerationMode;
        }
        void IDisposable.Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        ~EnumerationHelper()
        {
            this.Dispose(false);
        }

        public virtual void Dispose(bool disposing)
        {
            // Closing only a valid handle and then zeroing it means repeated Dispose calls do
            // nothing further.
            if (IsValidHandle(_findHandle))
                Win32.FindClose(_findHandle);
            _findHandle = IntPtr.Zero;
        }

        public bool MoveNext()
        {
            if (!_enumerationStarted)
            {
                FindFirstFileObject();
                // If the first search finds nothing, the flag stays false, and the next MoveNext
                // runs the first search again rather than FindNextFile.
                _enumerationStarted = _currentDataValid;
            }
            else
            {
                FindNextFileObject();
            }
            return _currentDataValid;
        }

        public void Reset()
        {
            FindFirstFileObject();
        }
        
        public void FindFirstFileObject()
        {
            // The search string is the directory, a trailing separator and the pattern, for
            // example the directory followed by "\*". HandleError's drive helpers expect this
            // string to start with \\?\.
            string fileName = Path.MakeUnicode(_path);

            if (!fileName.EndsWith("\\"))
            {
                fileName += "\\";
            }
            fileName += _searchPattern;

            _findHandle = Win32.FindFirstFile(fileName, out CurrentData);

            if (!IsValidHandle(_findHandle)) // if the first FindFirst call didn't do it, there are no subdirectories
            {
                try
                {
                    // File-not-found, path-not-found, access-denied and the other ignored codes
                    // return quietly, while the rest throw and are logged below. In both cases
                    // _currentDataValid is left unset, so MoveNext returns false.
                    HandleError(fileName);
                }
                catch(Exception e)
                {
                    string drive = "unknown";
                    try
                    {
                        // The file system name is used only in the log message; if DriveInfo
                        // fails, the text stays "unknown".
                        drive = new System.IO.DriveInfo(_path).DriveFormat;
                    }
                    catch
                    {

                    }
                    finally
                    {
                        LANVADEXLogger.Error((LogKey)SOLROTIALogKey.FileSystem, String.Format("Unable to find directory on {0}, handle is invalid, enumeration ended.  File system is {1}", _path, drive), e, true);
                    }
                }
                return;
            }

            // Must clear this flag since Win32 FindFirstFile doesn't support way to specify only return directories
            bool foundValidDirectory = false;
            
            do
            {
                // The entry returned by FindFirstFile is tested before any FindNextFile call,
                // because it may already match.
                if (_enumerationMode == EnumerationMode.DirectoryOnly && IsSubDirectory(CurrentData))
                {
                    _currentDataValid = true;
                    return;
                }
                else if (_enumerationMode == EnumerationMode.FileOnly && !IsDirectory(CurrentData))
                {
                    _currentDataValid = true;
                    return;
                }

                // If this fails with a code that HandleError ignores, foundValidDirectory is
                // false, so the loop still ends with no valid entry.
                foundValidDirectory = Win32.FindNextFile(_findHandle, out CurrentData);
                
                if (!foundValidDirectory)
                {
                    try
                    {
                        int lastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();

                        // ERROR_NO_MORE_FILES here means the directory had no matching entry,
                        // which is not treated as an error.
                        if (lastError == 18) // no more files, end enumeration
                        {
                            return;
                        }
                        else
                        {
                            HandleError(fileName);
                        }
                    }
                    catch (System.ComponentModel.Win32Exception e)
                    {
                        LANVADEXLogger.Error((LogKey)SOLROTIALogKey.FileSystem, String.Format("Unable to find directory on {0}, enumeration ended", _path), e);
                        break;
                    }
                    catch (Exception e)
                    {
                        LANVADEXLogger.Error((LogKey)SOLROTIALogKey.FileSystem, String.Format("Unable to find directory on {0}, enumeration ended", _path), e);
                        break;
                    }
                }
            }
            while (foundValidDirectory);
        }

        public void FindNextFileObject()
        {
            if (!IsValidHandle(_findHandle))
            {
                // MoveNext calls this only after a successful first search, so an invalid handle
                // here means Dispose already ran or FindFirstFileObject was bypassed.
                throw new System.IO.IOException("Invalid directory handle, did you call FindFirstSubDirectory?");
            }

            // Cleared first, so every exit without a matching entry makes MoveNext return false.
            _currentDataValid = false;

            bool foundValidFile = true;

            while (foundValidFile)
            {
                foundValidFile = Win32.FindNextFile(_findHandle, out CurrentData);

                if (!foundValidFile)
                {
                    try
                    {
                        int lastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();

                        if (lastError == 18) // no more files, end enumeration
                        {
                            break;
                        }
                        else
                        {
                            // Errors thrown from here are logged and stop the enumeration. Ignored
                            // codes also end the loop, because foundValidFile is false.
                            HandleError();
                        }
                    }
                    catch (System.ComponentModel.Win32Exception e)
                    {
                        LANVADEXLogger.Error((LogKey)SOLROTIALogKey.FileSystem, "Unable to find next file, enumeration terminated", e);
                        break;
                    }
                    catch (Exception e)
                    {
                        LANVADEXLogger.Error((LogKey)SOLROTIALogKey.FileSystem, "Unable to find next file, enumeration terminated", e);
                        break;
                    }
                }

                // Entries that fail the filter, including "." and ".." in DirectoryOnly mode, loop
                // back for another FindNextFile call.
                if (_enumerationMode == EnumerationMode.DirectoryOnly && IsSubDirectory(CurrentData))
                {
                    _currentDataValid = true;
                    return;
                }
                else if (_enumerationMode == EnumerationMode.FileOnly && !IsDirectory(CurrentData))
                {
                    _currentDataValid = true;
                    return;
                }
            }
        }

        private bool IsSubDirectory(WIN32_FIND_DATA data)
        {
            if (IsDirectory(data))
            {
                // FindFirstFile reports the current and parent entries as directories, so they are
                // excluded to keep callers that recurse into results from revisiting the same or
                // the parent directory.
                if (!data.Name.Equals(".") && !data.Name.Equals(".."))
                {
                    return true;
                }
            }
            return false;
        }

        private bool IsDirectory(WIN32_FIND_DATA data)
        {
            // Example: attributes 0x30 (directory plus archive) masked with 0x10 give 0x10, so the
            // result is true, while 0x20 alone gives 0, so it is false.
            return (((uint)data.FileAttributes & (uint)FILE_ATTRIBUTE_DIRECTORY) == 0) ? false : true;
        }

        // From winerror.h
        private void HandleError(string target)
        {
            // Reads the error recorded by the failed find call, so it runs before any other native
            // call in this method.
            int lastError = System.Runtime.InteropServices.Marshal.GetLastWin32Error();

            switch (lastError)
            {
                case 1: // ERROR_INVALID_FUNCTION
                    throw new System.ComponentModel.Win32Exception(lastError, "Incorrect function.");
                // These codes return without throwing; callers then treat the search as ended or,
                // on the first search, as empty.
                case 2:  //ERROR_FILE_NOT_FOUND
                    break;
                case 3: // ERROR_PATH_NOT_FOUND
                    break;
                case 5: // ERROR_ACCESS_DENIED
                    break;
                case 6: // ERROR_INVALID_HANDLE
                    throw new System.ComponentModel.Win32Exception(lastError, "Invalid handle.");
                case 18: // ERROR_NO_MORE_FILES
                    break;
                case 21: // ERROR_NOT_READY
                    // Device-level failures become typed exceptions naming the drive, which
                    // requires target to be in the \\?\ form.
                    throw new DeviceNotReadyException(GetDriveFromUnicodePath(target));
                case 23: // ERROR_CRC
                    throw new CyclicRedundancyCheckException(GetDriveFromUnicodePath(target));
                case 32: // ERROR_SHARING_VIOLATION
                    break;                
                case 87: // ERROR_INVALID_PARAMETER
                    throw new ArgumentException("Invalid parameters");
                case 1005: // ERROR_UNRECOGNIZED_VOLUME
                    throw new UnsupportedFileSystemException(GetFileSystemTypeFromUnicodePath(target));
                case 1006: // ERROR_INVALID_HANDLE
                    throw new System.ComponentModel.Win32Exception(lastError, "The volume for a file has been externally altered so that the opened file is no longer valid.");
                case 1117: // ERROR_IO_DEVICE
                    throw new DeviceIOException(GetDriveFromUnicodePath(target));
                case 1392: // ERROR_FILE_CORRUPT, ERROR_DISK_CORRUPT
                    break;
                case 4: // ERROR_TOO_MANY_OPEN_FILES
                // Code 4 and any unlisted code become an IOException whose HResult is the Win32
                // code.
                default:
                    throw new System.IO.IOException(string.Format("SOLROTIA.IO Error - {0}  Lookup in winerror.h", lastError), lastError);
            }
        }

        private void HandleError()
        {
            HandleError("");
        }

        private string GetFileSystemTypeFromUnicodePath(string unicodePath)
        {
            // Example: "\\?\D:\data\*" passes the check, and Substring(4) leaves "D:\data\*" for
            // DriveInfo; any other form throws ArgumentException.
            if(!unicodePath.StartsWith(@"\\?\"))
            {
                throw new ArgumentException("unicodePath");
            }
            return new System.IO.DriveInfo(unicodePath.Substring(4)).DriveFormat; // strip off the \\?\
        }

        private string GetDriveFromUnicodePath(string unicodePath)
        {
            if (!unicodePath.StartsWith(@"\\?\"))
            {
                throw new ArgumentException("unicodePath");
            }
            return new System.IO.DriveInfo(unicodePath.Substring(4)).Name; // strip off the \\?\
        }

        private bool IsValidHandle(IntPtr handle)
        {
            // Both values mean there is no open search: Zero is the unstarted or disposed state,
            // and -1 is FindFirstFile's failure value.
            return (handle != IntPtr.Zero && handle != (IntPtr)(-1));
        }
    }
}
