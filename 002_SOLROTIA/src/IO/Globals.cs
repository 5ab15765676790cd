/*
 * Holds the shared constants for the file layer: file-name extensions and search patterns, buffer
 * and size limits, and the fixed encryption choice. It also has one check of whether a file length
 * suits erasure coding with given piece counts and word size.
 */
using System;
using System.Globalization;
using SOLROTIA.IO.Crypto;
using SOLROTIA.Logging;

namespace SOLROTIA.IO
{
    /// <summary>
    /// This class holds the constants and settings shared by the file handling code.
    /// </summary>
    public static class Globals
    {
        /// <summary>
        /// Built once at type load by appending the folder name, with its leading backslash, to the
        /// machine-wide application data folder, so the result has no trailing separator.
        /// </summary>
        public static readonly string AppDataPath = String.Format(CultureInfo.InvariantCulture, "{0}{1}",
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            @"\DigitalLifeboat");

        public const string RESTORELAUNCHTOKEN = "LaunchRestore.token";

        public const string ContentsFileExt = ".Contents";
        public const string EraseAheadStatsFileExt = ".EraseAheadStats";
        public const string JacketFileExt = ".Jacket";
        public const string JacketFileSearchPattern = "*.Jacket";

        public const string UsingFileExt = ".using";
        public const string DuplicateExt = ".Duplicate";

        public const string SQLiteExt = ".s3db";
        public const string SQLiteJournalExt = ".s3db-journal";

        public const string CSJobStatsExt = ".csjstats";
        public const string P2PJobStatsExt = ".p2pjstats";

        public const string FileDecayStatsExt = ".FileDecayStats";

        public const string SentJacketExt = ".Sent";
        public const string SentJacketSearchPattern = "*.Jacket.Sent";

        public const string WarehouseDictionaryExt = ".dict";

        public const string IncomingMessageExt = "incomingmessage";
        public const string IncomingMessageSearchPattern = "*.incomingmessage";

        public const string FragRepositoryExt = ".rep";

        /// <summary>
        /// Ten minutes, given as hours, minutes, seconds.
        /// </summary>
        public static TimeSpan MaxFragAge = new TimeSpan(0, 10, 0);

        public static double OldPackageCheckInterval = 5;

        public const int MinSectorSize = 4096;
        public const int MaxTransferRetries = 5;
        /// <summary>
        /// 4 MiB, a whole multiple of MinSectorSize (1024 × 4096).
        /// </summary>
        public const int BufferSize = 4194304;
        public const int ErasureCodeBufferSize = 131072;
        public const int WordSizeForErasureCoding = 8;
        public const int TargetPackageSize = 2097152;
        public const int MinDropBoxSizeForTransfer = 51200;
        public const int MaxPackageSizeRestore = 1048576;
        public const int MaxOutgoingSizeBytes = 1073741824;
        /// <summary>
        /// 5 GiB; declared long because it exceeds int.MaxValue.
        /// </summary>
        public const long BackupBufferSize = 5368709120;
        public const int MaxPFRPerUpload = 500;
        public const int JacketHeaderLength = 256;
        public const int ExpectedMaxPaddingSize = 1024;
        public const int MaxSplitPieceSize = 10485760;
        public const int LargeFileThreshold = 10485760;
        public const int InMemoryFileThreshold = 10485760;

        public const int MaxFragLength = 524352;
        public const int LegacyMaxFragLength = 2097408;
        public const int MaxChunkSize = 10487040;

        public const EncryptionType GlobalEncryptionType = EncryptionType.AES;

                //the best chances for a random small file to be erasure code friendly
        public static bool IsNValid(long fileLength, int N, int M, int wordSize)
        {
            long fileSize = fileLength;
                // True only when three tests pass: the length splits evenly into N pieces, its bit
                // count divides by the word size, and a word of that size has more values than the
                // N + M pieces. For example, length 4096, N 4, M 2 and word size 8 give 4096 % 4 =
                // 0, 32768 % 8 = 0 and 256 > 6, so the result is true; length 10 with N 4 fails
                // the first test.
                if (fileSize % N == 0 && (8 * fileSize) % wordSize == 0)
                    return Math.Pow(2, wordSize) > N + M;
            
            return false;
        }
    }

    
}
