using System;
using SOLROTIA.Common.Threading;
using SOLROTIA.Operations.Streams;
using SOLROTIA.Operations.BaseOperations;
using System.Security.Cryptography;
using SOLROTIA.Operations;
using System.IO;
using System.IO.Compression;
using SOLROTIA.Common;
using SOLROTIA.IO;
using SOLROTIA.Logging;
using Convert = System.Convert;

namespace SOLROTIA.Backup
{
	public class ResuableChunkBuffer : IDisposable
	{
		const int BaseBufferSize = 10487040; // 10MB buffer
		/// <summary>
		/// The extra 2816 bytes beyond 10,487,040 leave room for the embedded table.
		/// </summary>
		static int BufferSize = BaseBufferSize + 2816; // Always make it larger to handle the embedded table.
		public readonly byte[] Value;
		/// <summary>
		/// Up to 3 buffers are kept; Get allocates a new one when the pool is empty.
		/// </summary>
		static ObjectPool<byte[]> _pool = new ObjectPool<byte[]>(3);

		public ResuableChunkBuffer()
		{
			Value = ResuableChunkBuffer.Get();
		}

		public static byte[] Get()
		{
			byte[] buffer = _pool.Get();
			if (buffer == null)
			{
				buffer = new byte[BufferSize];
			}

			return buffer;
		}

		public static void Free(byte[] buffer)
		{
			_pool.Free(buffer);
		}

		static void LogStats()
		{
			_pool.LogStats();
		}

		public static void ReleaseAll()
		{
			_pool.ReleaseAll();
		}

		public void Dispose()
		{
			if (Value != null)
			{
				ResuableChunkBuffer.Free(Value);
			}
		}
	}
	public class BackupProcessor: CancellableObject
	{
		readonly byte[] EncKey;
		readonly byte[] EncIV;
		readonly EncryptionType EncType;
		readonly HashType HashType;
		readonly Action PerfWait;

		public BackupProcessor(byte[] key, byte[] IV, 
			EncryptionType encType, HashType hashType, 
			BackupPerfController controller, OperationCanceller canceller)
			:base(canceller)
		{
			EncKey = key;
			EncIV = IV;
			HashType = hashType;
			EncType = encType;
			// Throttles each step through the perf controller and honours cancellation.
			PerfWait = () => { EngineState.PerfWait(167, controller, Canceller); };
		}

		public BackupResult Process(Stream input, IFragHandler fragFactory,
				int sourceCount, int erasureCount, byte[] encodingBuffer)
		{
			BackupResult backupResults = new BackupResult();

			// Also sets the split count.
			Int64 encryptedLength = BaseEncryptor.GetEncryptedSize(input.Length);
            int splitCount = GetSplitCount(encryptedLength);
			
			// We have to take the padding into account before we do the division.
            int prePadding = CalculatePadding(encryptedLength + 256, sourceCount, erasureCount, splitCount);
			Int64 fragFileLength = (encryptedLength + 256 + prePadding) / splitCount;
			
			using (EncodingStream es = new EncodingStream(sourceCount, erasureCount, (int)fragFileLength, fragFactory, encodingBuffer, Canceller, PerfWait))
			using (JacketizerStream js = new JacketizerStream(es, prePadding, EncryptionType.AES256, CompressionType.Uncompressed))
			using (ICryptoTransform encryptor = BaseEncryptor.GetSymmetricAlgorithm(EncryptionType.AES256, EncKey, EncIV).CreateEncryptor())
			using (CryptoStream cs = new CryptoStream(js, encryptor, CryptoStreamMode.Write))
			using (HashAlgorithm hashalgo = BaseHasher.GetHashAlgorithmFromType(HashType))
			using (ReusableReadWriteBuffer rwBuffer = new ReusableReadWriteBuffer())
			{
				int numBytesRead = -1;
				// The plaintext is hashed as it is encrypted, so the hash covers the original
				// content.
				while ((numBytesRead = input.Read(rwBuffer.Value, 0, rwBuffer.Value.Length)) > 0)
				{
					if (IsCancellationPending)
					{
						return null;
					}

					hashalgo.TransformBlock(rwBuffer.Value, 0, numBytesRead, null, 0);
					cs.Write(rwBuffer.Value, 0, numBytesRead);
				}

				// The final block must be flushed before the using scope ends, or the padded tail
				// never reaches the encoder.
				cs.FlushFinalBlock();
				hashalgo.TransformFinalBlock(rwBuffer.Value, 0, 0);
				backupResults.FileHash = Convert.ToBase64String(hashalgo.Hash);			
			}

			if (IsCancellationPending)
			{
				return null;
			}

			backupResults.Success = true;
			backupResults.SplitCount = splitCount;
			return backupResults;
		}

		public BackupResult ProcessWithCompression(Stream input, IFragHandler fragFactory, int sourceCount, int erasureCount, 
			byte[] encodingBuffer, CompressionInstructions compIns, Stream compressOutputStream)
		{
			BackupResult backupResults = new BackupResult();
			if (compIns.CompressionType != CompressionType.Compressed)
			{
				throw new ArgumentException("If you want to compress make sure to set the compression type to compress.");
			}

			// Get the compressed file and hash it as we go.
			try
			{
				backupResults.FileHash = this.CompressAndHash(input, compressOutputStream);
			}
			catch (NotSupportedException)
			{
				// It's possible that the compression will fail, so we need to check and fall back on uncompressed.
				if (compIns.CanChangeType)
				{
					compIns.CompressionType = CompressionType.Uncompressed;
				}
				else
				{
					// We have a file that someone said compress, but can't be compressed now.
					// We need to delete the csf and the files and do over.
					LANVADEXLogger.Warn(LogKey.BackupOperationsLog, "NotSupportedException during forced compression so we will delete and start over.");
					throw new ForcedCompressionFailedException();
				}
			}

			// Some times the compression will make the stream grow larger, so we want to catch that. 
			if (compressOutputStream.Position > input.Length && compIns.CanChangeType)
			{
				compIns.CompressionType = CompressionType.Uncompressed;
			}

			// Did it produce a larger file? If so we need to go back to NOT compress.
			if (compIns.CompressionType == CompressionType.Uncompressed)
			{
				input.Position = 0; // Reset the read pointer.
				// The hash from CompressAndHash is replaced by Process's hash, which covers the
				// same plaintext.
				backupResults = Process(input, fragFactory, sourceCount, erasureCount, encodingBuffer);
			}
			else
			{
				// The reused stream may hold stale bytes past this write, so it is cut to what was
				// written.
				if (compressOutputStream.Position != compressOutputStream.Length)
				{
					compressOutputStream.SetLength(compressOutputStream.Position);
				}

				compressOutputStream.Position = 0; // Reset the read pointer.
				BackupResult results = ProcessCompressedStream(fragFactory, sourceCount, erasureCount, encodingBuffer, compIns, compressOutputStream);
				if (results == null)
				{
					return null;
				}
				backupResults.SplitCount = results.SplitCount;
				backupResults.Success = true;
			}

			if (IsCancellationPending)
			{
				return null;
			}

			return backupResults;
		}

		private string CompressAndHash(Stream input, Stream compressOutputStream)
		{
			string hash = "";

			using (GZipStream compStream = new GZipStream(compressOutputStream, CompressionMode.Compress, true))
			using (HashAlgorithm hashalgo = BaseHasher.GetHashAlgorithmFromType (HashType))
			using (ReusableReadWriteBuffer rwBuffer = new ReusableReadWriteBuffer ())
			{
				int numBytesRead = -1;
				while ((numBytesRead = input.Read (rwBuffer.Value, 0, rwBuffer.Value.Length)) > 0) 
				{
					if (IsCancellationPending) {
						return null;
					}

					hashalgo.TransformBlock (rwBuffer.Value, 0, numBytesRead, null, 0);
					compStream.Write (rwBuffer.Value, 0, numBytesRead);
				}
				hashalgo.TransformFinalBlock (rwBuffer.Value, 0, 0);
				hash = Convert.ToBase64String (hashalgo.Hash);
				// The GZip stream leaves the output open, so the compressed data stays readable
				// afterwards.
				compStream.Flush ();
			}

			return hash;
		}

		private BackupResult ProcessCompressedStream(IFragHandler fragFactory, int sourceCount, int erasureCount, byte[] encodingBuffer, CompressionInstructions compIns, Stream compressedStream)
		{
			BackupResult backupResult = new BackupResult();

			// Also sets the split count.
			Int64 encryptedLength = BaseEncryptor.GetEncryptedSize(compressedStream.Length);
			int splitCount = GetSplitCount(encryptedLength);

			// We have to take the padding into account before we do the division.
			int prePadding = CalculatePadding(encryptedLength + 256, sourceCount, erasureCount, splitCount);
            Int64 fragFileLength = (encryptedLength + 256 + prePadding) / splitCount;
			backupResult.SplitCount = splitCount;
			
			using (EncodingStream es = new EncodingStream(sourceCount, erasureCount, (int)fragFileLength, fragFactory, encodingBuffer, Canceller, PerfWait))
			using (JacketizerStream js = new JacketizerStream(es, prePadding, EncryptionType.AES256, compIns.CompressionType))
			using (ICryptoTransform encryptor = BaseEncryptor.GetSymmetricAlgorithm(EncryptionType.AES256, EncKey, EncIV).CreateEncryptor())
			using (CryptoStream cs = new CryptoStream(js, encryptor, CryptoStreamMode.Write))
			using (ReusableReadWriteBuffer rwBuffer = new ReusableReadWriteBuffer())
			{
				int numBytesRead = -1;
				while ((numBytesRead = compressedStream.Read(rwBuffer.Value, 0, rwBuffer.Value.Length)) > 0)
				{
					if (IsCancellationPending)
					{
						return null;
					}

					cs.Write(rwBuffer.Value, 0, numBytesRead);
				}

				cs.FlushFinalBlock();
			}

			return backupResult;
		}

		public static int GetSplitCount(Int64 prePaddingLength)
        {
            int split = 1;

            // If the file is larger than 10MB we need to split.
			// Note: the last split can be 10MByte and a padded pad chunk will also be sent.
            if ( prePaddingLength > 10485760 )
            {
                double ds = Convert.ToDouble(prePaddingLength) / Convert.ToDouble( 10485760 );
                split = Convert.ToInt32(Math.Ceiling(ds));
            }

            return split;
        }

        public static int CalculatePadding(Int64 prePaddingLength, int sourceCount, int erasureCount, int splitcount)
        {
            // Get the minimum amount of padding so that everything will be divisible by the split count.
            int currPad = GetMinSplitPadding(prePaddingLength, splitcount);

            // Get the new total of prepaded length.
            // We need to remove the split padding because we are going to padd the block 
            // error correction and apply the split padding later.
            long currLen = prePaddingLength + currPad;

            // Increase the padding until we have a valid N.  Once we have a valid N we have found the smallest 
            // A N is valid if divides into the fraglen evenly.  
            // We have to make sure that we add the minum padding per split each time so it stays divisible by 
            // the split count.
            while (!SOLROTIA.IO.Globals.IsNValid(currLen / splitcount, sourceCount, erasureCount, 8))
            {
                // Growing by splitcount keeps the length divisible by the split count while
                // searching for a valid N.
                currLen = currLen + splitcount;
            }

            return (int)(currLen - prePaddingLength);
        }

        public static int GetMinSplitPadding(Int64 fileLength, int splitCount)
        {
            if (splitCount == 0)
            {
                 return 0;
            }
            // Example: length 10, split count 3 gives 3 - 1 = 2 bytes of padding.
            if (fileLength % splitCount != 0)
                return Convert.ToInt32(splitCount - (fileLength % splitCount));

            return 0;
        }
	}
}
