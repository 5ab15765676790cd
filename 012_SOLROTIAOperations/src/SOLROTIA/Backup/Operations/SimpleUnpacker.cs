/*
 * Unpacks a package of hashed fragments into a directory. Each fragment's data is SHA512-hashed,
 * and the fragment is saved only when its hash matches the one stored in the package. A mismatch
 * is logged and skipped. The result collects the saved paths and the total number of bytes
 * written. Cancellation is checked per fragment and returns whatever was unpacked so far.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using SOLROTIA.Common;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.Common.Packaging;
using SOLROTIA.Common.Threading;
using SOLROTIA.IO.Persistence;
using SOLROTIA.Logging;
using SOLROTIA.Operations;
using SOLROTIA.Shared.FragData;

namespace SOLROTIA.Backup.Operations
{
    public static class SimpleUnpacker
    {
        /// <summary>
        /// Partial results are possible, so a cancelled run returns only the fragments saved before
        /// it stopped.
        /// </summary>
        public class UnpackResult
        {
            public List<string> UnpackedFragPaths { get; set; }
            public int UnpackedBytes { get; set; }
        }

        /// <summary>
        /// Unpacks the specified directory.
        /// </summary>
        /// <param name="directory">The directory.</param>
        /// <param name="package">The package.</param>
        /// <param name="canceller">The canceller.</param>
        /// <returns></returns>
        public static UnpackResult Unpack(string directory, PackageVPO package, OperationCanceller canceller)
        {
            // The path list starts empty rather than null, so callers can read it even when
            // nothing was unpacked.
            var res = new UnpackResult() { UnpackedFragPaths = new List<string>() };
            var timer = new Stopwatch();
            timer.Start();

            // An empty package is only logged. The loop then runs zero times and returns an empty
            // result.
            if (package.FragList.Count == 0)
                LANVADEXLogger.Error(LogKey.PackageView, "We received a package with 0 Frags!", new Exception("We received a package with 0 Frags"));

            foreach (HashedFrag item in package.FragList)
            {
                if (canceller.IsCancellationPending)
                {
                    return res;
                }

                // Only fragments whose data matches their stored hash reach disk.
                if (CheckHash(item.Fragment.Data, item.Hash))
                {
                    res.UnpackedFragPaths.Add(item.Fragment.SaveToDisk(directory));
                    // This adds the raw data length of each saved fragment, for example 3
                    // fragments of 1000 bytes give 3000.
                    res.UnpackedBytes += item.Fragment.Data.Length;
                }
                else
                {
                    // A bad fragment does not stop the unpack. It is left out of both the paths
                    // and the byte count.
                    LANVADEXLogger.Warn(LogKey.PackageView, "Invalid hash in package.");
                    if (canceller.IsCancellationPending)
                    {
                        return res;
                    }
                }
            }

            timer.Stop();
            LANVADEXLogger.Debug(LogKey.SomeWorkComputerLANVADEXService , timer.Elapsed.TotalMilliseconds + " MS to unpack package. " + package.FragList.Count);

            return res;
        }

        /// <summary>
        /// Unpacks the and delete.
        /// </summary>
        /// <param name="directory">The directory.</param>
        /// <param name="packagePath">The package path.</param>
        /// <param name="canceller">The canceller.</param>
        /// <returns></returns>
        public static UnpackResult UnpackAndDelete(string directory, string packagePath, OperationCanceller canceller)
        {
            // The package file is deleted only after its unpack ran to the end. A failed or
            // cancelled unpack can therefore be retried from that file.
            var package = new PackageVPO(packagePath);
            // Cancellation is checked again after the unpack, so a package whose unpack was
            // cancelled is kept.
            var res = Unpack(directory, package, canceller);
            if (!canceller.IsCancellationPending)
                package.Delete();
            return res;
        }

        /// <summary>
        /// Unpacks the specified directory.
        /// </summary>
        /// <param name="directory">The directory.</param>
        /// <param name="packageBytes">The package bytes to get packageVPO from.</param>
        /// <param name="canceller">The canceller.</param>
        /// <returns></returns>
        public static UnpackResult Unpack(string directory, byte[] packageBytes, OperationCanceller canceller)
        {
            // Builds the package from bytes in memory. No package file is involved, so nothing is
            // deleted afterwards.
            var package = new PackageVPO();
            package.Initialize(packageBytes);
            return Unpack(directory, package, canceller);
        }

        /// <summary>
        /// Checks the hash.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="packageItemHash">The package item hash.</param>
        /// <returns></returns>
        private static bool CheckHash(byte[] data, string packageItemHash)
        {
            // Hashes the data as an operation, so cancel and error come back through Result
            // instead of as exceptions.
            var hasher = new MemHasher(data, IO.HashType.SHA512);
            hasher.DoWork();
            switch (hasher.Result)
            {
                case OpResults.Cancel:
                    return false;

                case OpResults.Success:
                    // A mismatch is checked once more with a fresh hasher before the fragment is
                    // rejected. Both the first and second results are compared as strings, so they
                    // must use the same encoding as the stored hash.
                    if (hasher.Hash != packageItemHash)
                    {
                        hasher = new MemHasher(data, IO.HashType.SHA512);
                        hasher.DoWork();
                        switch (hasher.Result)
                        {
                            case OpResults.Cancel:
                                return false;

                            case OpResults.Success:
                                if (hasher.Hash != packageItemHash)
                                {
                                    return false;
                                }
                                return true;

                            // The error the hasher recorded is rethrown, so the whole unpack fails
                            // rather than skipping that fragment.
                            case OpResults.Error:
                                throw hasher.Error;

                            default:
                                throw new UnknownOpResultException();
                        }
                    }
                    return true;

                case OpResults.Error:
                    throw hasher.Error;

                default:
                    // Any OpResults value other than Cancel, Success or Error is treated as a
                    // fault.
                    throw new UnknownOpResultException();
            }
        }
    }
}
