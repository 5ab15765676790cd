using System;

namespace SOLROTIA.IO
{
    /// <summary>
    /// Passed to CreateFile as dwDesiredAccess, so the values are the GENERIC_* constants.
    /// </summary>
    [Flags]
    public enum FileAccess : uint
    {
        Read = 0x80000000,
        Write = 0x40000000,
        ReadWrite = Read | Write
    }

    /// <summary>
    /// Passed to CreateFile as dwShareMode (FILE_SHARE_*).
    /// </summary>
    [Flags]
    public enum FileShare : uint
    {
        None = 0,
        Read = 0x1,
        Write = 0x2,
        ReadWrite = Read | Write,
        Delete = 0x4,
        All = Read | Write | Delete
    }

    /// <summary>
    /// Passed to CreateFile as dwCreationDisposition. Append is opened as OpenOrCreate by File.Open.
    /// </summary>
    public enum FileMode : uint
    {
        CreateNew = 1,
        Create = 2,
        Open = 3,
        OpenExisting = Open,
        OpenOrCreate = 4,
        Append = 6
    }

    /// <summary>
    /// FILE_ATTRIBUTE_* and the FILE_FLAG_* values that CreateFile takes in the same argument.
    /// </summary>
    [Flags]
    public enum FileAttributes : uint
    {
        ReadOnly = 0x1,
        Hidden = 0x2,
        System = 0x4,
        Directory = 0x10,
        SequentialScan = 0x08000000,
        NoBuffering = 0x20000000
    }

    /// <summary>
    /// Stored as an int in the databases and frag headers.
    /// </summary>
    public enum HashType
    {
        None = 0,
        CRC = 1,
        CRC32 = CRC,
        MD5 = 2,
        SHA1 = 3,
        SHA256 = 4,
        SHA384 = 5,
        SHA512 = 6,
        BestForData = CRC
    }

    /// <summary>
    /// Stored as an int in the databases and jacket headers.
    /// </summary>
    public enum CompressionType
    {
        Unknown = 0,
        Uncompressed = 1,
        None = Uncompressed,
        NoCompression = Uncompressed,
        Compressed = 2,
        Lzf = 3,
        LzmaMax = 4
    }

    /// <summary>
    /// Stored as an int in the jacket headers.
    /// </summary>
    public enum EncryptionType
    {
        None = 0,
        AES = 1,
        AES128 = 2,
        AES256 = 3,
        TripleDES = 4,
        Rijndael = 5,
        RC2 = 6,
        DotNetRijndael = 7
    }
}
