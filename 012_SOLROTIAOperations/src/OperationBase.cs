using System;
using System.ComponentModel;
using System.Data.SQLite;
using System.IO;
using System.Net.Sockets;
using System.ServiceModel;
using SOLROTIA.Common;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.Common.Threading;
using SOLROTIA.IO;
using SOLROTIA.Logging;
using SOLROTIA.Shared.Exceptions;
using File = SOLROTIA.IO.File;
using FileAccess = SOLROTIA.IO.FileAccess;
using FileMode = SOLROTIA.IO.FileMode;
using FileShare = SOLROTIA.IO.FileShare;

namespace SOLROTIA.Operations
{
    /// <summary>
    /// The OperationBase class is the base for most Operations in SOLROTIA.
    /// </summary>
    public abstract class OperationBase : CancellableObject
    {
        /// <summary>
        /// Gets or sets the error.
        /// </summary>
        /// <value>The error.</value>
        public Exception Error { get; private set; }

        /// <summary>
        /// Whether or not the do work function has been called on this operation.
        /// </summary>
        private bool HasDoWorkBeenCalled;

        /// <summary>
        /// Backs up the Result Enum
        /// </summary>
        private OpResults propResult;

        /// <summary>
        /// The operation cancel enum
        /// </summary>
        private OpErrorTypes propErrorType = OpErrorTypes.UnhandledOperationException;

        /// <summary>
        /// Initializes a new instance of the <see cref="OperationBase"/> class.
        /// </summary>
        /// <param name="oc">The oc.</param>
        public OperationBase(OperationCanceller oc) : base(oc)
        {
        }

        /// <summary>
        /// When overridden in a derived class, executes the operation.
        /// </summary>
        protected abstract void DoOperationWork();

        /// <summary>
        /// Cleans up after a cancelled operation.
        /// </summary>
        protected abstract void CancelCleanUp();

        /// <summary>
        /// Cleans up after a failed operation.
        /// </summary>
        protected abstract void ErrorCleanUp();

        /// <summary>
        /// Cleans up after a successful operation.
        /// </summary>
        protected abstract void SuccessCleanUp();

        /// <summary>
        /// Error Types. The UI uses this to determine what message/icon to show the user and how to handle the error.
        /// </summary>
        /// <value>The type of the error.</value>
        public OpErrorTypes ErrorType
        {
            // Stays UnhandledOperationException until DoWork catches a known exception type, so it
            // means nothing unless Result is Error.
            get { return propErrorType; }
        }

        /// <summary>
        /// Returns True if the cancel event has been called.
        /// </summary>
        /// <value><c>true</c> if cancel; otherwise, <c>false</c>.</value>
        protected bool Cancel
        {
            // Reading this property has a side effect: if cancellation is pending, it sets the
            // result to Cancel.
            get
            {
                bool cancel = this.IsCancellationPending;
                if (cancel)
                    propResult = OpResults.Cancel;
                return cancel;
            }
        }

        /// <summary>
        /// This function accesses the result of the operation.
        /// </summary>
        /// <exception cref="System.InvalidOperationException">You must call  DoWork() before accessing the Result property of an Operation.</exception>
        public OpResults Result
        {
            get
            {
                // This flag is set at the start of DoWork, so if DoWork throws past every handler,
                // Result returns the default enum value.
                if (HasDoWorkBeenCalled)
                    return propResult;

                throw new InvalidOperationException("You must call  DoWork() before accessing the Result property of an Operation.");
            }
        }

        /// <summary>
        /// Executes this operation.
        /// </summary>
        public void DoWork()
        {
            // DoWork sets no guard against a second call. Each call runs the work and the cleanup
            // again.
            HasDoWorkBeenCalled = true;

            try
            {
                DoOperationWork();
                // Cancellation is checked once more after the work, so a cancel that arrives late
                // still leads to CancelCleanUp instead of SuccessCleanUp.
                if (Cancel)
                {
                    propResult = OpResults.Cancel;
                    CancelCleanUp();
                }
                else
                {
                    propResult = OpResults.Success;
                    // An exception in SuccessCleanUp is caught below, which turns a successful run
                    // into Error and also runs ErrorCleanUp.
                    SuccessCleanUp();
                }
            }
            catch (AccessViolationException ave)
            {
                propErrorType = OpErrorTypes.LocalFileError;
                CatchException(ave);
            }
            catch (ArgumentException ae)
            {
                propErrorType = OpErrorTypes.InputError;
                CatchException(ae);
            }
            catch (InvalidJacketHeaderException ijhe)
            {
                propErrorType = OpErrorTypes.InvalidJacketHeader;
                CatchException(ijhe);
            }
            catch (IOException ioe)
            {
                propErrorType = OpErrorTypes.LocalFileError;
                CatchException(ioe);
            }
            catch (InvalidDataException ide)
            {
                propErrorType = OpErrorTypes.InvalidData;
                CatchException(ide);
            }
            catch (InvalidOperationException ioe)
            {
                propErrorType = OpErrorTypes.InvalidOperation;
                CatchException(ioe);
            }
            catch (UnauthorizedAccessException ae)
            {
                propErrorType = OpErrorTypes.Security;
                CatchException(ae);
            }

            // Network errors
            catch (SocketException se)
            {
                propErrorType = OpErrorTypes.Network;
                CatchException(se);
            }
            catch (EndpointNotFoundException enfe)
            {
                propErrorType = OpErrorTypes.RemoteServiceDown;
                CatchException(enfe);
            }
            catch (CommunicationException ce)
            {
                // A timeout can only be told apart from other network errors by the text of the
                // message, so a change in that text turns it into Network.
                if (ce.Message != null && ce.Message.Contains("Local socket timeout was"))
                {
                    propErrorType = OpErrorTypes.Timeout;
                }
                else
                {
                    propErrorType = OpErrorTypes.Network;
                }
                CatchException(ce);
            }
            catch (TimeoutException te)
            {
                propErrorType = OpErrorTypes.Timeout;
                CatchException(te);
            }
            catch (System.Threading.ThreadAbortException)
            {
                // A thread abort or interrupt becomes Cancel, with no cleanup and no Error set. A
                // ThreadAbortException is raised again when this block ends.
                propResult = OpResults.Cancel;
            }
            catch (System.Threading.ThreadInterruptedException)
            {
                propResult = OpResults.Cancel;
            }

            catch (PackageDoesNotExistException dpve)
            {
                propErrorType = OpErrorTypes.LocalFileError;
                CatchException(dpve);
            }
            catch (InvalidMachineNameException imne)
            {
                propErrorType = OpErrorTypes.InputError;
                CatchException(imne);
            }

            // SQLite Exceptions
            catch (Win32Exception w32e)
            {
                propErrorType = OpErrorTypes.ApplicationError;
                CatchException(w32e);
            }
            catch (System.Data.SQLite.SQLiteException sle)
            {
                propErrorType = OpErrorTypes.ApplicationError;
                CatchException(sle);
            }
            catch (InvalidStorageDatabaseDriveException isdde)
            {
                propErrorType = OpErrorTypes.ApplicationError;
                CatchException(isdde);
            }
            catch (InvalidStorageDatabaseNameException isdne)
            {
                propErrorType = OpErrorTypes.ApplicationError;
                CatchException(isdne);
            }
            catch (DatabaseConnectionAlreadyEstablishedException dcaee)
            {
                propErrorType = OpErrorTypes.ApplicationError;
                CatchException(dcaee);
            }
            catch (DatabaseConnectionNotEstablishedException dcnee)
            {
                propErrorType = OpErrorTypes.ApplicationError;
                CatchException(dcnee);
            }
            catch (DatabaseTransactionAlreadyEstablishedException dtaee)
            {
                propErrorType = OpErrorTypes.ApplicationError;
                CatchException(dtaee);
            }
            catch (DatabaseTransactionNotEstablishedException dtnee)
            {
                propErrorType = OpErrorTypes.ApplicationError;
                CatchException(dtnee);
            }

            // Frag / Chunk / file validation errors
            catch (InvalidFragDataException fde)
            {
                propErrorType = OpErrorTypes.ApplicationError;
                CatchException(fde);
            }
            catch (InvalidFragNameException fne)
            {
                propErrorType = OpErrorTypes.ApplicationError;
                CatchException(fne);
            }
            catch (InvalidFragHashException hve)
            {
                propErrorType = OpErrorTypes.ApplicationError;
                CatchException(hve);
            }
            catch (DivideByZeroException dbze)
            {
                propErrorType = OpErrorTypes.DivideByZero;
                CatchException(dbze);
            }
            catch (Exception e)
            {
                propErrorType = OpErrorTypes.UnhandledOperationException;
                CatchException(e);

                // Only exceptions with no specific mapping are logged here; the others are only
                // recorded for the UI.
                LANVADEXLogger.Error(LogKey.SomeWorkComputerLANVADEXService, $"Error in operation {GetType().Name} - {GetErrorString()}", e, true);
            }
        }

        /// <summary>
        /// (Optionally) gets the describing error string that will generally be logged or shown to the user.
        /// </summary>
        /// <returns></returns>
        protected virtual string GetErrorString()
        {
            return "";
        }

        /// <summary>
        /// Catches the exception.
        /// </summary>
        /// <param name="ex">The ex.</param>
        private void CatchException(Exception ex)
        {
            // Result and Error are set before cleanup runs, so a failure during cleanup is only
            // logged and does not replace the original error.
            propResult = OpResults.Error;
            Error = ex;
            try
            {
                ErrorCleanUp();
            }
            catch (Exception cueex)
            {
                LANVADEXLogger.Error(LogKey.SomeWorkComputerLANVADEXService, "Error during cleanup", cueex, true);
            }
        }

        /// <summary>
        /// Open a stream for reading. This is from SOLROTIA.IO.File.Open
        /// </summary>
        /// <param name="fileName">The file name.</param>
        /// <returns><see cref="System.IO.Stream"/></returns>
        protected Stream OpenForReading(string fileName)
        {
            // ReadWrite sharing lets other handles keep writing to the file while this one reads
            // it.
            return File.Open(fileName, FileMode.OpenExisting, FileAccess.Read, FileShare.ReadWrite);
        }

        /// <summary>
        /// Creates a file stream for reading and writing. This is SOLROTIA.IO.File.Open
        /// </summary>
        /// <param name="fileName">The file name.</param>
        /// <returns><see cref="System.IO.Stream"/></returns>
        protected Stream CreateFile(string fileName)
        {
            return File.Open(fileName, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
        }
    }
}
