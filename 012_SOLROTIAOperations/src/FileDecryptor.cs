/*
 * Decrypts SourceFile into its ".using" sibling and, on success, swaps it over the original with
 * FileCryptoBase's retrying ReplaceOldWithNew.
 */
using System.IO;
using SOLROTIA.Common.Threading;
using SOLROTIA.IO;
using SOLROTIA.Operations.BaseOperations;

namespace SOLROTIA.Operations
{
    public class FileDecryptor : FileCryptoBase
    {
        /// <summary>
        /// A fresh OperationCanceller is created here, so no outside caller holds a token to cancel
        /// this decryption.
        /// </summary>
        public FileDecryptor(string sourceFile, EncryptionType type, byte[] key, byte[] vector)
            : base(sourceFile, type, key, vector, new OperationCanceller())
        {
            
        }

        protected override void DoOperationWork()
        {
            using (Stream inputStream = OpenForReading(SourceFile))
            using (Stream outputStream = CreateFile(UsingFile))
            {
                // Param1 and Param2 are passed on as the key and vector given to the constructor.
                BaseEncryptor.Decrypt(inputStream, outputStream, CryptoType, Param1, Param2, () => Cancel);
            }
        }


        protected override void SuccessCleanUp()
        {
            ReplaceOldWithNew();
        }

        protected override void CancelCleanUp()
        {
            DeleteUsingFile();
        }

        /// <summary>
        /// The original file is never touched on failure; only the partial output is removed.
        /// </summary>
        protected override void ErrorCleanUp()
        {
            DeleteUsingFile();
        }
    }
}
