/*
 * Lazily lists included files across every lifeboat drive, in the order
 * LocalMachine.LifeboatDrives holds them, pairing each path with its drive's volume serial number.
 * Each drive gets its own InclusionStateHelper, whose include items are joined to the drive
 * caption. Existing directories are expanded through IncludedFileList, which applies the same
 * matcher's exclusions. Any other include item is yielded as-is. Nothing is read until enumeration
 * starts, and each new enumeration walks the drives again from the first one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SOLROTIA.Common.Computer;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.Common.Threading;
using SOLROTIA.IncludeExclude;
using IO = SOLROTIA.IO;

namespace SOLROTIA.Backup.Scan
{
    /// <summary>
    /// Exposes the list of all included files from all lifeboat volumes
    /// </summary>
    public class NewFileScanList : IEnumerable<KeyValuePair<String, String>>
    {
        /// <summary>
        /// Passed to every IncludedFileList so that a cancelled operation can stop the directory
        /// walk.
        /// </summary>
        readonly OperationCanceller opCanceller;

        /// <summary>
        /// Constructs an instance of NewFileScanList with all the necessary services.
        /// </summary>
        /// <param name="oc">An operation defining when this scan has been cancelled.</param>
        public NewFileScanList ( OperationCanceller oc )
        {
            this.opCanceller = oc;
        }

        /// <summary>
        /// Gets the list of files
        /// </summary>
        /// <returns>The enumerator of files</returns>
        public IEnumerator<KeyValuePair<String, String>> GetEnumerator ()
        {
            // Each call builds a fresh iterator, so the drive list is read again at the time of
            // enumeration.
            return GetScanList().GetEnumerator();
        }

        /// <summary>
        /// The non-generic path yields the same sequence as the generic enumerator.
        /// </summary>
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator ()
        {
            return GetScanList().GetEnumerator();
        }

        /// <summary>
        /// Starts at index 0; an empty list of lifeboat drives yields no files.
        /// </summary>
        private IEnumerable<KeyValuePair<String, String>> GetScanList ()
        {
            // Iteration begins with the first drive; the loop then advances through GetNextDrive
            // until it returns null.
            LifeboatDrive currentDrive = LocalMachine.LifeboatDrives.Count > 0 ? LocalMachine.LifeboatDrives[0] : null;
            while ( currentDrive != null )
            {
                // Inclusion rules are per volume, keyed by the drive's serial number.
                InclusionStateHelper matcher = new InclusionStateHelper( currentDrive.VolumeSerialNumber );

                foreach ( string includedDir in matcher.IncludeItems )
                {
                    // Include items are appended directly to the drive caption, so the resulting
                    // full path depends on how the item and the caption are formatted.
                    string includedPath = currentDrive.Caption + includedDir;

                    if ( IO.Directory.Exists( includedPath ) )
                    {
                        foreach ( var notExcluded in new IncludedFileList( includedPath, matcher, opCanceller ) )
                        {
                            yield return new KeyValuePair<String, String>( notExcluded, currentDrive.VolumeSerialNumber );
                        }
                    }
                    else
                    {
                        // An include item that is not an existing directory is still yielded as
                        // one path with the drive's serial number, so it is passed downstream
                        // unchanged.
                        yield return new KeyValuePair<String, String>( includedPath, currentDrive.VolumeSerialNumber );
                    }
                }

                // Drives are matched by serial number, not by reference, so the next drive is
                // looked up again in the current list.
                currentDrive = GetNextDrive( currentDrive );
            }
        }

        /// <summary>
        /// Linear search; returns an empty string when no drive has the given caption.
        /// </summary>
        private static String GetVSNByCaption ( String driveLetter )
        {
            foreach ( LifeboatDrive drive in LocalMachine.LifeboatDrives )
            {
                if ( drive.Caption == driveLetter )
                {
                    return drive.VolumeSerialNumber;
                }
            }
            return "";
        }

        /// <summary>
        /// Returns null when the drive is the last entry or when its serial number is no longer in
        /// the list, which ends GetScanList's loop.
        /// </summary>
        private static LifeboatDrive GetNextDrive ( LifeboatDrive currentDrive )
        {
            for ( int curIndex = 0; curIndex < LocalMachine.LifeboatDrives.Count; curIndex++ )
            {
                if ( LocalMachine.LifeboatDrives[curIndex].VolumeSerialNumber == currentDrive.VolumeSerialNumber )
                {
                    if ( curIndex + 1 == LocalMachine.LifeboatDrives.Count )
                    {
                        return null;
                    }
                    return LocalMachine.LifeboatDrives[curIndex + 1];
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first drive with a matching serial number, or null when none matches.
        /// </summary>
        private static LifeboatDrive GetDriveByVSN ( String vsn )
        {
            foreach ( LifeboatDrive drive in LocalMachine.LifeboatDrives )
            {
                if ( vsn == drive.VolumeSerialNumber )
                {
                    return drive;
                }
            }
            return null;
        }

    }
}
