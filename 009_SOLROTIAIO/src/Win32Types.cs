using System;
using System.Runtime.InteropServices;

namespace SOLROTIA.IO
{
    /// <summary>
    /// FILETIME in winbase.h: 100-nanosecond intervals since 1601, split in two 32-bit halves.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct FileTime
    {
        internal uint dwLowDateTime;
        internal uint dwHighDateTime;
    }

    /// <summary>
    /// WIN32_FIND_DATA in winbase.h, filled by FindFirstFile and FindNextFile.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    internal struct WIN32_FIND_DATA
    {
        internal FileAttributes FileAttributes;
        internal FileTime CreationTime;
        internal FileTime LastAccessTime;
        internal FileTime LastWriteTime;
        internal uint FileSizeHigh;
        internal uint FileSizeLow;
        internal uint Reserved0;
        internal uint Reserved1;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
        internal string Name;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
        internal string AlternateName;
    }

    /// <summary>
    /// BY_HANDLE_FILE_INFORMATION in winbase.h; the volume serial number and the file index
    /// identify a file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct BY_HANDLE_FILE_INFORMATION
    {
        internal uint FileAttributes;
        internal FileTime CreationTime;
        internal FileTime LastAccessTime;
        internal FileTime LastWriteTime;
        internal uint VolumeSerialNumber;
        internal uint FileSizeHigh;
        internal uint FileSizeLow;
        internal uint NumberOfLinks;
        internal uint FileIndexHigh;
        internal uint FileIndexLow;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct IO_STATUS_BLOCK
    {
        internal IntPtr Status;
        internal IntPtr Information;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct UNICODE_STRING
    {
        internal ushort Length;
        internal ushort MaximumLength;
        internal IntPtr Buffer;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct OBJECT_ATTRIBUTES
    {
        internal int Length;
        internal SafeHandle RootDirectory;
        internal IntPtr ObjectName;
        internal uint Attributes;
        internal IntPtr SecurityDescriptor;
        internal IntPtr SecurityQualityOfService;
    }

    internal enum FILE_INFORMATION_CLASS
    {
        FileNameInformation = 9
    }

    /// <summary>
    /// GET_FILEEX_INFO_LEVELS in winbase.h.
    /// </summary>
    internal enum FileInfoLevels
    {
        Standard = 0
    }

    /// <summary>
    /// MOVEFILE_* flags of MoveFileWithProgress.
    /// </summary>
    [Flags]
    internal enum FileMoveOptions : uint
    {
        ReplaceExisting = 0x1,
        WriteThrough = 0x8
    }

    /// <summary>
    /// COPY_FILE_* flags of CopyFileEx.
    /// </summary>
    [Flags]
    internal enum FileCopyFlags : uint
    {
        FailIfExists = 0x1,
        NoBuffering = 0x1000
    }

    /// <summary>
    /// LPPROGRESS_ROUTINE of CopyFileEx and MoveFileWithProgress.
    /// </summary>
    internal delegate uint CopyProgressRoutine(long totalFileSize, long totalBytesTransferred, long streamSize,
        long streamBytesTransferred, uint streamNumber, uint callbackReason, IntPtr sourceFile, IntPtr destinationFile, IntPtr data);

    internal enum EnumerationMode
    {
        DirectoryOnly,
        FileOnly
    }
}
