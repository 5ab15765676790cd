/*
 * Declares kernel32 and ntdll file-system entry points for platform invoke, plus a managed wrapper
 * that allocates the GetCurrentDirectory buffer and a struct matching the native file-attribute
 * record. Except the two ntdll calls, the kernel32 functions report failure through their return
 * value. SetLastError lets callers read the Win32 error code with Marshal.GetLastWin32Error right
 * after a failed call.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace SOLROTIA.IO
{
    internal static class Win32
    {
        [DllImport("kernel32.dll", EntryPoint = "CreateDirectory", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool CreateDirectory(string lpPathName, IntPtr lpSecurityAttributes);

        /// <summary>
        /// FileAccess, FileShare, FileMode and FileAttributes are passed to the native function as
        /// their underlying integer values; the returned SafeFileHandle releases the handle when
        /// disposed.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CreateFile", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFile(string lpFileName, FileAccess dwDesiredAccess,
           FileShare dwShare, IntPtr lpSecurityAttributes, FileMode dwMode, FileAttributes dwFlagsAndAttributes, IntPtr hTemplateFile);

        /// <summary>
        /// The progress delegate must stay reachable until the call returns. Setting pbCancel to
        /// nonzero while the copy runs cancels it.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "CopyFileEx", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool CopyFileEx(
            string lpExistingFileName,
            string lpNewFileName,
            CopyProgressRoutine lpProgressRoutine,
            IntPtr lpData,
            ref Int32 pbCancel,
            FileCopyFlags dwCopyFlags);

        [DllImport("kernel32.dll", EntryPoint = "CloseHandle", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool CloseHandle(Microsoft.Win32.SafeHandles.SafeFileHandle hObject);

        [DllImport("kernel32.dll", EntryPoint = "DeleteFile", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool DeleteFile(string lpFileName);

        /// <summary>
        /// FindFirstFile returns a raw IntPtr, so each handle it opens must be passed here to be
        /// released.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "FindClose", SetLastError = true)]
        internal static extern bool FindClose(IntPtr hFindFile);

        /// <summary>
        /// Failure returns INVALID_HANDLE_VALUE, which is IntPtr -1 rather than zero, so callers
        /// must compare against -1.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "FindFirstFile", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern IntPtr FindFirstFile(string lpFileName, out WIN32_FIND_DATA lpFindFileData);

        /// <summary>
        /// Returns false at the end of the listing, with last error ERROR_NO_MORE_FILES, as well as
        /// on real errors.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "FindNextFile", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool FindNextFile(IntPtr hFindFile, out WIN32_FIND_DATA lpFindFileData);

        /// <summary>
        /// Private so callers go through the wrapper below, which supplies the buffer.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetCurrentDirectory", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern uint GetCurrentDirectoryNative(uint nBufferLength, System.Text.StringBuilder lpBuffer);

        /// <summary>
        /// Allocates a StringBuilder with capacity nBufferLength before the native call. The result
        /// is the count of characters written, excluding the terminator. If the buffer is too
        /// small, the result is the size needed including the terminator. For example, a
        /// 10-character buffer and the 16-character path C:\Work\Projects return 17 and leave no
        /// usable text. Zero means failure.
        /// </summary>
        internal static uint GetCurrentDirectory(uint nBufferLength, out System.Text.StringBuilder lpBuffer)
        {
            lpBuffer = new System.Text.StringBuilder((int)nBufferLength);
            return GetCurrentDirectoryNative(nBufferLength, lpBuffer);
        }

        /// <summary>
        /// Free bytes are free clusters times sectors per cluster times bytes per sector, for
        /// example 1000 * 8 * 512 = 4,096,000. Do this product in 64-bit arithmetic because the
        /// UInt32 outputs can overflow.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetDiskFreeSpace", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool GetDiskFreeSpace(
            string lpRootPathName,
            out UInt32 lpSectorsPerCluster,
            out UInt32 lpBytesPerSector,
            out UInt32 lpNumberOfFreeClusters,
            out UInt32 lpTotalNumberOfClusters);

        /// <summary>
        /// Failure returns INVALID_FILE_ATTRIBUTES, which shows up as -1 in this Int32.
        /// </summary>
        [DllImport("kernel32.dll", EntryPoint = "GetFileAttributes", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern Int32 GetFileAttributes(string lpFileName);

        [DllImport("kernel32.dll", EntryPoint = "GetFileAttributesEx", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool GetFileAttributesEx(
            string lpFileName,
            FileInfoLevels infoLevel,
            out _WIN32_FILE_ATTRIBUTE_DATA fileData);

        [DllImport("kernel32.dll", EntryPoint = "GetFileTime", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool GetFileTime(
            Microsoft.Win32.SafeHandles.SafeFileHandle hFile,
            ref FileTime lpCreationTime,
            ref FileTime lpLastAccessTime,
            ref FileTime lpLastWriteTime);

        [DllImport("kernel32.dll", EntryPoint = "MoveFileWithProgress", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern bool MoveFileWithProgress(
            string lpExistingFileName,
            string lpNewFileName,
            CopyProgressRoutine lpProgressRoutine,
            IntPtr lpData,
            FileMoveOptions dwFlags);

        [DllImport("kernel32.dll", EntryPoint = "RemoveDirectory", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool RemoveDirectory(string lpPathName);

        [DllImport("kernel32.dll", EntryPoint = "SetCurrentDirectory", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool SetCurrentDirectory(string lpPathName);

        [DllImport("kernel32.dll", EntryPoint = "SetFileAttributes", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool SetFileAttributes(string lpFileName, uint dwFileAttributes);

        [DllImport("kernel32.dll", EntryPoint = "GetFileInformationByHandle", SetLastError = true)]
        internal static extern bool GetFileInformationByHandle(Microsoft.Win32.SafeHandles.SafeFileHandle hFile, out BY_HANDLE_FILE_INFORMATION lpFileInformation);

        /// <summary>
        /// Returns an NTSTATUS: zero is success and negative values are errors. The function also
        /// fills ioStatus with the outcome.
        /// </summary>
        [DllImport("ntdll.dll", SetLastError=true, ExactSpelling=true)]
        public static extern int NtCreateFile
        (
          out Microsoft.Win32.SafeHandles.SafeFileHandle handle, 
          FileAccess access, 
          ref OBJECT_ATTRIBUTES objectAttributes, 
          ref IO_STATUS_BLOCK ioStatus, 
          ref Int64 allocSize, 
          UInt32 fileAttributes, 
          FileShare share, 
          UInt32 createDisposition, 
          UInt32 createOptions, 
          IntPtr eaBuffer, 
          UInt32 eaLength
        );

        /// <summary>
        /// Writes up to length bytes into caller-allocated unmanaged memory at pInfoBlock. The
        /// layout of those bytes depends on fileInformation.
        /// </summary>
        [DllImport("ntdll.dll", SetLastError=true)]
        public static extern int NtQueryInformationFile
        (
          Microsoft.Win32.SafeHandles.SafeFileHandle fileHandle, 
          ref IO_STATUS_BLOCK IoStatusBlock, 
          IntPtr pInfoBlock, 
          uint length, 
          FILE_INFORMATION_CLASS fileInformation
        );
    }

    // Contains information about a file or directory; used by GetFileAttributesEx.
    // WIN32_FILE_ATTRIBUTE_DATA in winbase.h
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct _WIN32_FILE_ATTRIBUTE_DATA
    {
        /// <summary>
        /// Fields are sequential and must keep the native order; reordering them corrupts every
        /// value after the change.
        /// </summary>
        internal FileAttributes FileAttributes;
        internal FileTime CreationTime;
        internal FileTime LastAccessTime;
        internal FileTime LastWriteTime;
        /// <summary>
        /// The full size is (FileSizeHigh &lt;&lt; 32) | FileSizeLow. For example, High 1 and Low
        /// 16 give 4,294,967,312 bytes.
        /// </summary>
        internal uint FileSizeHigh;
        internal uint FileSizeLow;
    }
}
