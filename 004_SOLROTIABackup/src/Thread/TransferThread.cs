/*
 * Worker thread that drains outgoing drop boxes to storage peers over P2P. Each pass first waits
 * for P2P registration, then takes drop boxes from the DropBoxDelegator. For each drop box it
 * locks a storage target, opens a connection, and streams the drop box's .Jacket frags in
 * packages. Frags confirmed as sent are moved to a per-peer sent path and handed to
 * SentFragProcessor. Large frag, package and message buffers are allocated lazily and reused
 * within a pass, then dropped at its end. A pass that sent nothing waits up to twenty minutes
 * since the last drop box pass, plus five more minutes.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using SOLROTIA.Common.DropBoxes;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.Common.Threading;
using SOLROTIA.Common;
using SOLROTIA.Config;
using SOLROTIA.ControlServer;
using SOLROTIA.Database;
using SOLROTIA.Database.Backup;
using SOLROTIA.FileSystem;
using SOLROTIA.Logging;
using SOLROTIA.Maintenance;
using SOLROTIA.Operations.BaseOperations;
using SOLROTIA.P2P;
using SOLROTIA.P2P.Message;
using SOLROTIA.IO;
using SOLROTIA.Shared.FragData;

namespace SOLROTIA.Backup.Thread
{
    class TransferThread : WorkerThread
    {
        /// <summary>
        /// Longest idle wait, measured from LastDiskCheck, before a pass that sent nothing goes on
        /// to its final wait.
        /// </summary>
        static readonly TimeSpan CheckDiskForFragsWait = new TimeSpan(0, 20, 0);
        byte[] FragBuffer = null;

        readonly DropBoxDelegator DropBoxDelegator;
        byte[] MessageBuffer = null;
        byte[] PackageBuffer = null;
        /// <summary>
        /// The calendar's minimum date marks the install date as not yet loaded. If the database
        /// ever returned that same value, the lookup would run on every access.
        /// </summary>
        private DateTime _installDate = CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime;
        private DateTime InstallDate
        {
            get
            {
                if ( _installDate == CultureInfo.CurrentCulture.Calendar.MinSupportedDateTime )
                {
                    _installDate = BackupDatabase.GetDatabaseCreated();
                }
                return _installDate;
            }
        }

        /// <summary>
        /// Used in SendFrags once a package has been sent. If the database was created more than
        /// two hours ago, the large drop box timeout applies; otherwise the small one does.
        /// </summary>
        private TimeSpan ConnectionTimeout
        {
            get
            {
                if ( InstallDate < DateTime.Now.AddHours( -2 ) )
                {
                    return Globals.LargeDropBoxTimeout;
                }
                return Globals.SmallDropBoxTimeout;
            }

        }

        /// <summary>
        /// Reset after each drop box is handled, so the idle wait in DoWork counts from the last
        /// drop box activity.
        /// </summary>
        DateTime LastDiskCheck = DateTime.Now;
        public TransferThread ( int threadID, DropBoxDelegator dropBoxDelegator )
            : base( "Transfer Thread: " + threadID )
        {
            DropBoxDelegator = dropBoxDelegator;
        }

        /// <summary>
        /// Runs SentFragProcessor over all drop boxes before normal work begins.
        /// </summary>
        protected override void DoStartupWork ()
        {
            SentFragProcessor.ProcessAllDropBoxes( ThreadCanceller );
        }

        /// <summary>
        /// One pass: wait for registration, then send drop boxes until none remain, registration
        /// drops, or cancellation is requested.
        /// </summary>
        protected override void DoWork ()
        {
            // This becomes true once a drop box was handed out, which skips the idle waits at the
            // end of the pass.
            bool somethingSent = false;

            OutgoingDropBox dBox = null;
            try
            {
                // Polls every 5 seconds and returns early on cancellation, which also skips the
                // idle waits and the buffer release at the end of the method.
                while ( !P2PTransportProxy.Instance.IsRegistered )
                {
                    EngineState.PerfWait( 5000, "Waiting in transfer thread to register with SRS.", ThreadCanceller );
                    if ( IsCancellationPending )
                    {
                        return;
                    }
                }

                while ( P2PTransportProxy.Instance.IsRegistered )
                {
                    EngineState.PerfWait( 250, Name, ThreadCanceller );

                    if ( IsCancellationPending )
                    {
                        break;
                    }

                    try
                    {
                        // A null drop box means there is nothing left to send and ends the loop.
                        dBox = DropBoxDelegator.GetNextDropBox( ThreadCanceller );

                        if ( dBox == null )
                        {
                            break;
                        }

                        somethingSent = true;
                        TransferContents( dBox );
                        // Runs after TransferContents has moved the frags it sent, so
                        // SentFragProcessor deals with them for this drop box.
                        new SentFragProcessor( dBox ).ProcessSentFrags();
                    }
                    finally
                    {
                        if ( dBox != null )
                        {
                            // The drop box lock is released even if the transfer throws, so other
                            // transfer threads can take this drop box.
                            DropBoxTransferSync.Instance.ReleaseLock( dBox.ID );
                        }
                        LastDiskCheck = DateTime.Now;
                    }
                }
            }
            catch ( CorruptClientDatabaseException )
            {
                // A corrupt client database ends the thread's work by propagating. Every other
                // exception is logged, and the pass continues to the idle waits.
                throw;
            }
            catch ( Exception e )
            {
                LANVADEXLogger.Error( LogKey.SendActivity, "Error in transfer thread", e, true );
            }



            //wait until disk check, for the small amount of extra time, or until the next test to send.
            while ( !somethingSent && !FilesPendingTransferSignal.IsBackupWorking && LastDiskCheck.Add( CheckDiskForFragsWait ) > DateTime.Now && !IsCancellationPending )
            {
                // Waits in 30-second steps while nothing was sent, backup is idle, fewer than 20
                // minutes have passed since LastDiskCheck, and no cancellation is pending.
                SOLROTIA.Common.Threading.EngineState.WorkWaitSeconds( 30, ThreadCanceller );
            }

            if ( somethingSent == false )
            {
                // After the stepped wait, an idle pass waits a further 5 minutes.
                SOLROTIA.Common.Threading.EngineState.WorkWaitMinutes( 5, ThreadCanceller );
            }
            // Releasing the buffers lets InitBuffers allocate fresh ones on the next send.
            FragBuffer = MessageBuffer = PackageBuffer = null;
        }

        /// <summary>
        /// Finds a locked storage target with a live connection and sends the drop box's frags to
        /// it. The finally block releases the lock on whichever target is held last.
        /// </summary>
        private void TransferContents ( DropBox dBox )
        {
            Guid? target = null;
            try
            {
                while ( P2PTransportProxy.Instance.IsRegistered )
                {
                    SOLROTIA.Common.Threading.EngineState.PerfWait( 250, "transfer dbox contents", ThreadCanceller );

                    // GetNextTarget releases the lock on the previous target before acquiring a
                    // new one.
                    target = GetNextTarget( target );
                    if ( target == null )
                    {
                        //no targets online.
                        SOLROTIA.Common.Threading.EngineState.WorkWait( 5 * 60 * 1000, ThreadCanceller );
                        return;
                    }

                    LANVADEXLogger.Debug( LogKey.SendActivity, "Opening connection to " + target.Value );
                    using ( var conn = new P2PConnection( target.Value, false, RelayMode.RM_No_Relay, ThreadCanceller, P2PMessageType.BackupTransfer ) )
                    {

                        if ( IsCancellationPending )
                        {
                            return;
                        }

                        // On a failed connection, another target is picked and the outer loop
                        // tries again.
                        if ( !conn.IsConnected )
                        {
                            target = GetNextTarget( target );
                            if ( target == null )
                            {
                                //no targets online.
                                return;
                            }
                        }
                        else
                        {
                            try
                            {
                                // Frags are read at background IO priority, and the finally block
                                // restores normal priority even if sending throws.
                                PriorityIO.SetBackground();
                                SendFrags( dBox.GetContents( "*.Jacket" ), conn );
                            }
                            finally
                            {
                                PriorityIO.SetNormal();
                            }

                            SendFrags( dBox.GetContents( "*.Jacket" ), conn );
                            break;
                        }
                    }
                }
            }
            finally
            {
                if ( target != null )
                {
                    StorageTargetSync.Instance.ReleaseLock( target.Value );
                }
            }

        }

        /// <summary>
        /// Packs frags, oldest first by creation time, into a package. Whenever the package exceeds
        /// 2097152 bytes, it is wrapped in a message and sent. Only frags in a package that the
        /// connection confirms as sent are moved to their sent path. Any failure to send leaves the
        /// remaining frags in place for a later pass.
        /// </summary>
        void SendFrags ( ICollection<string> frags, P2PConnection conn )
        {
            InitBuffers();

            List<string> tempSentFrags = new List<string>();

            Guid sourceFileGuid = Guid.Empty;
            int length;
            int fragNumber = -1;
            FragDescription fragDescription = null;

            Stopwatch timer = new Stopwatch();
            timer.Start();

            int i = 0;
            BackupTransferMessageWriter messageWriter =
                new BackupTransferMessageWriter( MessageBuffer, Guid.NewGuid(),
                    CurrentConfig.Instance.MachineStorageName );
            PackageWriter packageWriter = new PackageWriter( PackageBuffer, Guid.NewGuid() );

            // The creation time is read for each frag during ordering, so the oldest frags go out
            // first.
            foreach ( string fragPath in frags.OrderBy( f => SOLROTIA.IO.File.GetCreationDateTicks( f ) ) )
            {
                if ( IsCancellationPending )
                    return;

                // Zero-length frags are deleted and skipped.
                if ( SOLROTIA.IO.File.GetLength( fragPath ) == 0 )
                {
                    LANVADEXLogger.Warn( LogKey.SendOutgoingZeroLengthFile, "Zero length file in outgoing directory.  Deleting and moving on." );
                    SOLROTIA.IO.File.Delete( fragPath );
                    continue;
                }

                try
                {
                    // A frag whose name does not parse is deleted. Otherwise its source file GUID
                    // and frag number come from the path.
                    FileNameHelper.GetFragDescFromPath( fragPath, out sourceFileGuid, out length, out fragNumber );
                    fragDescription = new FragDescription( sourceFileGuid, length, fragNumber );
                }
                catch ( InvalidDataException e )
                {
                    LANVADEXLogger.Error( LogKey.SendActivity, "Wrong format frag name: " + fragPath, e );
                    SOLROTIA.IO.File.Delete( fragPath );
                    continue;
                }

                // The length parsed from the name is replaced by the actual file size, which
                // limits the bytes hashed and written below.
                length = (int)SOLROTIA.IO.File.GetLength( fragPath );

                // The buffer starts at 528384 bytes and grows once to 2097408 bytes. For example,
                // a 600000-byte frag triggers the growth, while a frag over 2097408 bytes is
                // handled as too big.
                if ( length > FragBuffer.Length )
                {
                    if ( length > 2097408 )
                    {
                        HandleFragTooBig( sourceFileGuid, fragPath );
                        continue;
                    }
                    else
                        FragBuffer = new byte[ 2097408 ];
                }

                try
                {
                    FillFragData( fragPath, FragBuffer );
                }
                catch ( FileNotFoundException e )
                {
                    // If SOLROTIA.IO reports file not found while the file still exists, the read
                    // is retried through System.IO. If both fail, the frag is skipped but kept on
                    // disk.
                    if ( SOLROTIA.IO.File.Exists( fragPath ) )
                    {
                        try
                        {
                            FillFragDataViaSystemIO( fragPath, FragBuffer );
                        }
                        catch ( FileNotFoundException systemIoEx )
                        {
                            LANVADEXLogger.Error( LogKey.SendOutgoingZeroLengthFile,
                                string.Format( "File not found getting frag data from disk via SYSTEM. Moving on. Path: {0}, File.Exists: {1}", fragPath, SOLROTIA.IO.File.Exists( fragPath ) ),
                                systemIoEx, true );
                            continue;
                        }
                    }
                    else
                    {
                        LANVADEXLogger.Error( LogKey.SendOutgoingZeroLengthFile,
                            string.Format( "File not found getting frag data from disk. Moving on. Path: {0}, File.Exists: {1}", fragPath, SOLROTIA.IO.File.Exists( fragPath ) ),
                            e, true );
                        continue;
                    }
                }
                catch ( IOException e )
                {
                    // Other IO errors skip the frag and leave it in place for a later pass.
                    LANVADEXLogger.Error( LogKey.SendOutgoingZeroLengthFile, "IO error getting frag data from disk. Moving on. Path: " + fragPath, e );
                    continue;
                }

                catch ( FragTooLongException )
                {
                    HandleFragTooBig( sourceFileGuid, fragPath );
                    continue;
                }



                // The hash covers only the first length bytes; the rest of the reused buffer can
                // hold data from an earlier frag.
                string hash = BaseHasher.HashBytes( FragBuffer, length, HashType.SHA512 );
                packageWriter.WriteFrag( fragDescription, FragBuffer, length, hash );
                tempSentFrags.Add( fragPath );

                // The post-increment makes the first frag, and every hundredth one after it, pause
                // for 125 ms.
                if ( i++ % 100 == 0 )
                {
                    EngineState.PerfWait( 125, "in memory packager", ThreadCanceller );
                }

                if ( packageWriter.PackageLength > 2097152 )
                {
                    LANVADEXLogger.Debug( LogKey.SendActivity, "Sending package to " + conn.TargetPeer );
                    messageWriter.WritePackage( PackageBuffer, packageWriter.PackageLength );
                    if ( conn.SendMessage( MessageBuffer, messageWriter.MessageLength ) )
                    {
                        // Fresh writers are created only after a successful send, so the next
                        // package starts empty. The frags just sent are then moved out of the drop
                        // box.
                        ResetWriters( ref messageWriter, ref packageWriter );
                        MoveAndResetSentFrags( conn.TargetPeer, tempSentFrags );
                    }
                    else
                    {
                        LANVADEXLogger.Debug( LogKey.SendActivity, "SendFrags return 1 " + conn.TargetPeer );
                        return;
                    }

                    // The timeout is checked only after a package is sent, measured from the start
                    // of this call.
                    if ( timer.Elapsed > ConnectionTimeout )
                    {
                        LANVADEXLogger.Debug( LogKey.SendActivity, "SendFrags return 2 " + conn.TargetPeer );
                        return;
                    }

                }
            }
            if ( IsCancellationPending )
            {
                LANVADEXLogger.Debug( LogKey.SendActivity, "SendFrags return 3 " + conn.TargetPeer );
                return;
            }
            // Any frags left after the loop go out as a final, smaller package. If that send
            // fails, their files stay where they are.
            if ( packageWriter.HasFrags )
            {
                LANVADEXLogger.Debug( LogKey.SendActivity, "Sending package to " + conn.TargetPeer );
                messageWriter.WritePackage( PackageBuffer, packageWriter.PackageLength );
                if ( conn.SendMessage( MessageBuffer, messageWriter.MessageLength ) )
                {
                    MoveAndResetSentFrags( conn.TargetPeer, tempSentFrags );
                }
            }
            messageWriter.Dispose();
            packageWriter.Dispose();
        }

        /// <summary>
        /// Deletes the oversized frag and removes the protected file records for its source file.
        /// The removal runs at normal IO priority, and background priority is then set again.
        /// </summary>
        private void HandleFragTooBig ( Guid sourceFileGuid, String fragPath )
        {
            LANVADEXLogger.Warn( LogKey.SendOutgoingZeroLengthFile, string.Format( "This frag is way too big.  File: {0}, Size: {1}", fragPath, SOLROTIA.IO.File.GetLength( fragPath ) ) );
            SOLROTIA.IO.File.Delete( fragPath );
            PriorityIO.SetNormal();
            /* If this file has already been marked as processed, the backup would have considered
             * this job as complete and would disregard this frag completly.  If this frag is
             * the last one, we'd delete this backup set voiding any hope of backing it up. */
            Guid[] unprocessedFiles = new Guid[] { sourceFileGuid };
            ClientSourceFilesHelper.DeleteProtectedFiles( unprocessedFiles, ThreadCanceller );
            PriorityIO.SetBackground();
        }
        /// <summary>
        /// Allows Dispose to be called and reuse the parameters.
        /// </summary>
        private void ResetWriters ( ref BackupTransferMessageWriter messageWriter, ref PackageWriter packageWriter )
        {
            messageWriter.Dispose();
            packageWriter.Dispose();

            messageWriter = new BackupTransferMessageWriter( MessageBuffer, Guid.NewGuid(), CurrentConfig.Instance.MachineStorageName );
            packageWriter = new PackageWriter( PackageBuffer, Guid.NewGuid() );
        }

        /// <summary>
        /// Moves each frag to its sent path for the peer, then empties the list so it can collect
        /// the next package.
        /// </summary>
        private static void MoveAndResetSentFrags ( String targetPeer, List<String> tempSentFrags )
        {
            foreach ( String tempFrag in tempSentFrags )
            {
                SOLROTIA.IO.File.Move( tempFrag, FileNameHelper.GetSentFragPath( tempFrag, targetPeer ) );
            }
            tempSentFrags.Clear();
        }

        /// <summary>
        /// Reads a whole frag into the buffer with a single Read. A file longer than the buffer
        /// throws FragTooLongException. A short read throws InvalidOperationException, which
        /// SendFrags does not catch.
        /// </summary>
        private int FillFragData ( String fragPath, Byte[] fragData )
        {
            using ( Stream frag = SOLROTIA.IO.File.OpenRead( fragPath ) )
            {
                if ( frag.Length > fragData.Length ) throw new FragTooLongException();
                int bytesRead = frag.Read( fragData, 0, fragData.Length );
                if ( bytesRead != frag.Length ) throw new InvalidOperationException( "This should never happen but bytesRead != fs.Length" );
                return bytesRead;
            }
        }

        /// <summary>
        /// Same as FillFragData, but it opens the file through System.IO instead of SOLROTIA.IO.
        /// </summary>
        private int FillFragDataViaSystemIO(String fragPath, Byte[] fragData)
        {
            using (var frag = System.IO.File.OpenRead(fragPath))
            {
                if (frag.Length > fragData.Length) throw new FragTooLongException();
                int bytesRead = frag.Read(fragData, 0, fragData.Length);
                if (bytesRead != frag.Length) throw new InvalidOperationException("This should never happen but bytesRead != fs.Length");
                return bytesRead;
            }
        }


        /// <summary>
        /// Releases any lock on the previous target, then asks for the best storage target until
        /// one can be locked, pausing 345 ms between tries. It returns null on cancellation or when
        /// no target is offered. The caller owns the lock on a returned target.
        /// </summary>
        private Guid? GetNextTarget ( Guid? oldTarget )
        {
            if ( oldTarget != null )
                StorageTargetSync.Instance.ReleaseLock( oldTarget.Value );

            Guid? nextTarget = null;
            nextTarget = StorageTargetManager2.Instance.GetNextBestStorageTarget();


            while ( nextTarget != null && !StorageTargetSync.Instance.AcquireLock( nextTarget.Value ) )
            {
                LANVADEXLogger.Debug( LogKey.SendActivity, "Machine is in use when trying to transfer: " + nextTarget.Value );
                EngineState.PerfWait( 345, "GetNextTarget", ThreadCanceller );
                if ( IsCancellationPending )
                    return null;

                nextTarget = StorageTargetManager2.Instance.GetNextBestStorageTarget();
                if ( nextTarget == null )
                    return null;
            }
            return nextTarget;
        }

        /// <summary>
        /// Allocates only the buffers that are still null, so buffers are reused across SendFrags
        /// calls until DoWork clears them.
        /// </summary>
        private void InitBuffers ()
        {
            if ( FragBuffer == null )
            {
                FragBuffer = new Byte[GetCorrectedSize( 524352 )];
            }
            if ( MessageBuffer == null )
            {
                MessageBuffer = new Byte[GetCorrectedSize( 4195584 )];
            }
            if ( PackageBuffer == null )
            {
                PackageBuffer = new Byte[GetCorrectedSize( 4195584 )];//We want the buffers to be page aligned.
            }
        }

        /// <summary>
        /// Rounds up to the next multiple of 4096, adding a full page when the size is already
        /// aligned. For example, 524352 % 4096 = 64 gives 528384, and 4195584 % 4096 = 1280 gives
        /// 4198400.
        /// </summary>
        private static int GetCorrectedSize ( int originalSize )
        {
            return originalSize + 4096 - ( originalSize % 4096 );
        }
    }
}
