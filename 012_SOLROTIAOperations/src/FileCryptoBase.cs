using System;
using SOLROTIA.Common.Threading;
using SOLROTIA.IO;
using SOLROTIA.Logging;

namespace SOLROTIA.Operations
{
    /// <summary>
    /// FileCryptoBase
    /// </summary>
    public abstract class FileCryptoBase : OperationBase
    {
        /// <summary>
        /// The __source file
        /// </summary>
        protected readonly string SourceFile = "";
        /// <summary>
        /// The __using file
        /// </summary>
        protected readonly string UsingFile = "";
        /// <summary>
        /// The crypto type
        /// </summary>
        protected readonly EncryptionType CryptoType = EncryptionType.AES128;
        /// <summary>
        /// The param1
        /// </summary>
        protected readonly byte[] Param1;
        /// <summary>
        /// The param2
        /// </summary>
        protected readonly byte[] Param2;

        /// <summary>
        /// Initializes a new instance of the <see cref="FileCryptoBase" /> class.
        /// </summary>
        /// <param name="sourceFile">The source file.</param>
        /// <param name="type">The type.</param>
        /// <param name="param1">The param1.</param>
        /// <param name="param2">The param2.</param>
        /// <param name="oc">The OC.</param>
        public FileCryptoBase(string sourceFile, EncryptionType type, byte[] param1, byte[] param2,OperationCanceller oc)
            : base(oc)
        {
            SourceFile = sourceFile;
            CryptoType = type;
            Param1 = param1;
            Param2 = param2;

            // Output goes to this side file, and the source is replaced only after the work
            // succeeds.
            UsingFile = sourceFile + ".using";
        }

        /// <summary>
        /// Replaces the old with new.
        /// </summary>
        protected void ReplaceOldWithNew()
        {
            // There are 4 attempts in total: the first plus 3 retries, with no delay between them.
            const int numRetries = 3;

            try
            {
                var retries = 0;
                bool issue;
                do
                {
                    try
                    {
                        // The source is deleted before the move, because Move fails if the target
                        // exists. If the move then fails, only the side file is left.
                        if (File.Exists(SourceFile))
                        {
                            File.Delete(SourceFile);
                        }

                        File.Move(UsingFile, SourceFile);
                        issue = false;
                    }
                    catch
                    {
                        issue = true;

                        if (retries < numRetries)
                        {
                            retries++;
                        }
                        else
                        {
                            throw;
                        }
                    }
                } while (issue);
            }
            catch (Exception e)
            {
                LANVADEXLogger.Error(LogKey.PackageOperation, $"Error Replacing Old File with new in CryptoBase SourceFile: {SourceFile} UsingFile: {UsingFile}", e);
                // Rethrowing with "throw e" resets the stack trace. The exception reaches
                // OperationBase, which sets Error and calls ErrorCleanUp, and that deletes the
                // side file.
                throw e;
            }
        }

        /// <summary>
        /// Deletes the using file.
        /// </summary>
        protected void DeleteUsingFile()
        {
            if (File.Exists(UsingFile))
            {
                File.Delete(UsingFile);
            }
        }
    }
}
