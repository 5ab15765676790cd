using System;
using System.Security.Cryptography;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.Common.Threading;
using SOLROTIA.IO;
using SOLROTIA.Operations.BaseOperations;

namespace SOLROTIA.Operations
{
    /// <summary>
    /// Streams inputstream to a hash.
    /// </summary>
    public class Hasher : OperationBase
    {
        /// <summary>
        /// The hash result byte array.
        /// </summary>
        public string Hash { get; protected set; }

        /// <summary>
        /// Type  of hash
        /// </summary>
        private readonly HashType HashType = HashType.SHA512;


        /// <summary>
        /// DoOperationWork does nothing here, so DoWork on its own always succeeds and leaves Hash
        /// null; derived classes set Hash.
        /// </summary>
        public Hasher(HashType hashType, OperationCanceller oc) : base(oc)
        {
            HashType = hashType;
        }


        protected override void DoOperationWork()
        {
        }

        protected override void SuccessCleanUp()
        {
        }

        protected override void CancelCleanUp()
        {
        }

        protected override void ErrorCleanUp()
        {
        }

        /// <summary>
        /// Hashes the stream.
        /// </summary>
        /// <param name="inStream">inStream.</param>
        /// <returns> <see cref="System.String"/></returns>
        protected string HashStream(System.IO.Stream inStream)
        {
            // The digest is Base64 text, and the hasher's Cancel check is passed through so the
            // hashing can stop early.
            return BaseHasher.HashStream(inStream, HashType, ()=>Cancel);
        }
    }
} // End namespace
