using System;
using System.Collections.Generic;

namespace SOLROTIA.Common
{
    /// <summary>
    /// Decides whether a file is worth compressing before it is packed into frags.
    /// </summary>
    public static class CompressJudge
    {
        /// <summary>Files below this size gain too little to be worth it.</summary>
        private const long MinLength = 1024;

        /// <summary>Formats that are compressed already.</summary>
        private static readonly HashSet<string> CompressedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            ".zip", ".gz", ".tgz", ".bz2", ".7z", ".rar", ".cab", ".xz", ".lzma",
            ".jpg", ".jpeg", ".png", ".gif", ".mp3", ".mp4", ".m4a", ".m4v", ".avi", ".wmv", ".wma",
            ".mov", ".mkv", ".aac", ".ogg", ".flac", ".docx", ".xlsx", ".pptx", ".jar", ".msi"
        };

        public static bool ShouldCompress(long length, string extension)
        {
            return length >= MinLength && !CompressedExtensions.Contains(extension ?? "");
        }
    }
}
