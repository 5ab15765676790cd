/*
 * Writes the erasure-coded frag files of one source file and hands the finished ones on. For each
 * chunk, FragFileHandler opens SC + EC fresh files under the working drive's processing folder,
 * each backed by one 128KB buffer from a shared pool. Afterwards it moves each frag that is not
 * already known into its own outgoing drop box. The stream wrappers tie a working stream to an
 * optional pooled chunk buffer so that both are released together.
 */
using SOLROTIA.Common.DropBoxes;
using SOLROTIA.Common.Drive;
using SOLROTIA.Common.Exceptions;
using SOLROTIA.Common.Computer;
using SOLROTIA.Operations.Streams;
using SOLROTIA.Database.Frags.List;
using System;
using System.Collections.Generic;
using System.IO;
using SOLROTIA.IO;
using SOLROTIA.Common.Threading;
using SOLROTIA.Database.Frags;
using SOLROTIA.Database.Backup.Record;
using SOLROTIA.Logging;
using SOLROTIA.Database.Backup;
using SOLROTIA.FileSystem;
using Path = SOLROTIA.IO.Path;
using File = SOLROTIA.IO.File;
using SOLROTIA.Operations;

namespace SOLROTIA.Backup
{
	public class WorkingStreamWrapper : IDisposable
	{
		readonly byte[] InMemoryBuffer;
		public readonly Stream BaseStream;
		public WorkingStreamWrapper(byte[] backingBuffer, int length)
		{
			InMemoryBuffer = backingBuffer;
			BaseStream = new MemoryStream(backingBuffer, 0, length);
		}

		public WorkingStreamWrapper(Stream baseStream)
		{
			BaseStream = baseStream;
		}

		public void Dispose()
		{
			if (BaseStream != null)
			{
				BaseStream.Dispose();
			}

			// Only the buffer constructor sets this; the buffer goes back to the
			// ResuableChunkBuffer pool after the stream over it is closed.
			if (InMemoryBuffer != null)
			{
				ResuableChunkBuffer.Free(InMemoryBuffer);
			}
		}
	}

    public class CompressedStreamWrapper : WorkingStreamWrapper
    {
        readonly string compressedFilePath;
        public CompressedStreamWrapper(string filePath, System.IO.Stream baseStream)
            : base(baseStream) 
        {
            compressedFilePath = filePath;
        }
		
		public CompressedStreamWrapper(byte[] backingBuffer, int length) : base(backingBuffer, length)
		{
		}
    }

	public class FragFileHandler: IFragHandler, IDisposable
	{
		LifeboatDrive workingDrive;
		ChunkAndFragIDList existingFrags;
		Guid sourceFileGuid;
		Guid workingMachine;

		/// <summary>
		/// Destination paths of the frags moved to drop boxes, in the order they were moved.
		/// </summary>
		public List<string> Output = new List<string>();
		int SC;
		int EC;
		ResuableFragWriteBuffer IOBuffer;
		public FragFileHandler(LifeboatDrive drive, Guid workingMachine, Guid sourceFileGuid, ChunkAndFragIDList existingFrags, int sc, int ec)
		{
			this.workingDrive = drive;
			this.workingMachine = workingMachine;
			this.sourceFileGuid = sourceFileGuid;
			this.existingFrags = existingFrags;
			SC = sc;
			EC = ec;
			IOBuffer = new ResuableFragWriteBuffer(SC + EC);
		}

		public NoOSBufferingFileStream[] GetFragStreams(int chunkID)
		{
			List<string> fileFrags = this.GetFragNames(chunkID);
			return this.GenerateWriters(chunkID, fileFrags);
		}

		NoOSBufferingFileStream[] GenerateWriters(int chunkID, List<string> fileFrags)
		{
			NoOSBufferingFileStream[] fsw = new NoOSBufferingFileStream[SC + EC];

			for (int j = 0; j < SC + EC; j++)
			{
				// Any leftover frag file is removed so that the new stream starts from an empty
				// file.
				if (File.Exists(fileFrags[j]))
				{
					File.Delete(fileFrags[j]);
				}

				fsw[j] = File.OpenForSmallWritesNB(fileFrags[j], IOBuffer.Value[j]);
			}

			return fsw;
		}
		
        public void HandleCompleteFrags(int chunkID)
        {
			List<String> fileFrags = this.GetFragNames(chunkID);

			// One drop box is used per frag (SC + EC), taken in enumeration order; a frag left
			// without a drop box stays in the working folder.
			OutgoingDropBoxList dropBoxList = new OutgoingDropBoxList(SC + EC, workingMachine, new OperationCanceller());
			var dropboxEnum = dropBoxList.GetEnumerator();
			foreach (var file in fileFrags)
			{
				// A frag already recorded for this chunk is deleted locally instead of being sent
				// again; with no existingFrags list, every frag is sent.
				if ((existingFrags == null) || !existingFrags.ContainsChunkID(chunkID) || !existingFrags[chunkID].Contains(FileNameHelper.GetFragIDFromPath(file)))
				{
					if(dropboxEnum.MoveNext())
					{	
						try
						{
							File.Move(file, Path.Combine(dropboxEnum.Current.Path(Path.GetPathRoot(file)), System.IO.Path.GetFileName(file)), true);
							Output.Add(Path.Combine(dropboxEnum.Current.Path(Path.GetPathRoot(file)), System.IO.Path.GetFileName(file)));
						}
						catch (Exception ex)
						{
							LANVADEXLogger.Error(LogKey.BackupOperationsLog, string.Format("Unable to move frag- Source:{0} Destination:{1}", file, Path.Combine(dropboxEnum.Current.Path(Path.GetPathRoot(file)), System.IO.Path.GetFileName(file))), ex);
							throw ex;
						}
						
						
					}
				}
                else
                {
					File.Delete(file);
                }
			}               
        }
		
		private List<string> GetFragNames(int chunkID)
		{		
			List<string> fileFrags = FileNameHelper.GetFragNamesForChunkID(Path.Combine(workingDrive.BackupLocalProcessingDir(workingMachine), sourceFileGuid.ToString()), chunkID, SC + EC);
			return fileFrags;
		}
		
		#region Dispose
		public void Dispose()
		{
			// Returns the per-frag write buffers to the pool; the frag streams from GetFragStreams
			// are not closed here.
			if (IOBuffer != null)
			{
				IOBuffer.Dispose();
			}
		}
		#endregion Dispose
	}
	
	class ResuableFragWriteBuffer
	{
		public readonly byte[][] Value;
		static ObjectPool<byte[][]> _pool = new ObjectPool<byte[][]>(2);
		public ResuableFragWriteBuffer(int fragCount)
		{
			Value = ResuableFragWriteBuffer.Get(fragCount);
		}

		public static byte[][] Get(int fragCount)
		{
			byte[][] buffer = _pool.Get();
			// A pooled set is reused only when it has one buffer per frag; otherwise a new set is
			// allocated and the pooled one is not kept. Example: SC 6 + EC 3 needs 9 buffers of
			// 128KB, about 1.1MB.
			if (buffer == null || buffer.Length != fragCount)
			{
				buffer = new byte[fragCount][];
				for (int i = 0; i < fragCount; i++)
				{
					buffer[i] = new byte[131072]; // 128KB write buffer per frag.
				}
			}

			return buffer;
		}

		public static void Free(byte[][] buffer)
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

		/// <summary>
		/// Hands the set back to the shared pool for the next FragFileHandler.
		/// </summary>
		public void Dispose()
		{
			if (Value != null)
			{
				ResuableFragWriteBuffer.Free(Value);
			}
		}
	}
}
