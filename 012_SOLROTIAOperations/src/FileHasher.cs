/*
 * Hashes the contents of one file with the Hasher base's hashing routine and stores the result in
 * Hash.
 */
using System;
using System.IO;
using SOLROTIA.Common.Threading;

namespace SOLROTIA.Operations
{
  public class FileHasher : Hasher
  {
    private readonly string SourceFile = "";

    public FileHasher(string sourceFile, SOLROTIA.IO.HashType hashType, OperationCanceller oc)
      : base(hashType, oc)
    {
      SourceFile = sourceFile;
    }

    protected override void DoOperationWork()
    {
      try
      {
        // Hash is cleared first, so a failed run leaves an empty string rather than an earlier
        // value.
        Hash = string.Empty;
        var s = OpenForReading(SourceFile);
        using (var sw = s as FileStream)
        {
          Hash = HashStream(sw);
        }
      }
      catch (Exception ex)
      {
        throw ex;
      }
    }

    /// <summary>
    /// The clean-up hooks are empty, since this operation only reads and creates nothing.
    /// </summary>
    protected override void SuccessCleanUp()
    {
    }

    protected override void CancelCleanUp()
    {
    }

    protected override void ErrorCleanUp()
    {
    }
  }
}
