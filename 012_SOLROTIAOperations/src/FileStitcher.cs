/*
 * Joins a jacket file's chunk files, in ascending chunk-ID order, into a temporary
 * "<jacket>.using" file. On success the chunks are deleted and the temporary file takes the jacket
 * file's name; on cancel or error only the temporary file is removed. With no chunk list or a
 * single chunk, nothing is done.
 */
using System;
using System.Collections.Generic;
using SOLROTIA.Common;
using SOLROTIA.Common.Threading;
using SOLROTIA.FileSystem;
using SOLROTIA.IO;
using SOLROTIA.Operations.BaseOperations;

namespace SOLROTIA.Operations
{
  public class FileStitcher : OperationBase
  {
    private readonly List<string> ChunkNames;
    private readonly string JacketFile = "";
    private readonly string UsingFile = "";

    public FileStitcher(string jacketFile, List<string> chunkNames, OperationCanceller oc)
      : base(oc)
    {
      JacketFile = jacketFile;
      ChunkNames = chunkNames;
      UsingFile = JacketFile + ".using";
    }

    protected override void DoOperationWork()
    {
      if (ChunkNames == null || ChunkNames.Count == 1)
      {
        return;
      }

      // Chunk IDs come from the file paths through FileNameHelper, and the list is reordered in
      // place before concatenation.
      ChunkNames.Sort(CompareByChunkID);

      using (var writeStream = File.Open(UsingFile, FileMode.Create))
      {
        foreach (var chunkName in ChunkNames)
        {
          WriteToDestination(writeStream, chunkName);
        }
      }
    }

    private void WriteToDestination(System.IO.FileStream jacketStream, string chunkName)
    {
      using (System.IO.FileStream readStream = File.Open(chunkName, FileMode.Open))
      {
        // Cancellation is polled during each copy through the base Cancel flag.
        OperationHelpers.ReadWrite(readStream, jacketStream, () => Cancel);
      }
    }

    protected override void SuccessCleanUp()
    {
      // A single chunk is left as it is; there is nothing to delete or rename.
      if (ChunkNames == null || ChunkNames.Count == 1)
      {
        return;
      }

      foreach (var chunkName in ChunkNames)
      {
        if (File.Exists(chunkName))
        {
          File.Delete(chunkName);
        }
      }
      // Chunks are deleted before the move, so the jacket name is taken only after the chunk files
      // are gone.
      File.Move(UsingFile, JacketFile);
    }

    protected override void CancelCleanUp()
    {
      if (File.Exists(UsingFile))
      {
        File.Delete(UsingFile);
      }
    }

    protected override void ErrorCleanUp()
    {
      if (File.Exists(UsingFile))
      {
        File.Delete(UsingFile);
      }
    }

    private static int CompareByChunkID(string s1, string s2)
    {
      // Returns -1, 0 or 1 to give ascending chunk-ID order.
      var idA = FileNameHelper.GetChunkIDFromPath(s1);
      var idB = FileNameHelper.GetChunkIDFromPath(s2);

      if (idA == idB)
      {
        return 0;
      }
      else if (idA > idB)
      {
        return 1;
      }

      return -1;
    }
  }
}
