/*
 * Hashes an in-memory byte array with the Hasher base's routine. The two-argument constructor
 * creates its own canceller, so the caller holds no canceller for that instance.
 */
using System;
using System.IO;
using SOLROTIA.Common.Threading;

namespace SOLROTIA.Operations
{
  public class MemHasher : Hasher
  {
    private byte[] Data { get; set; }

    public MemHasher(byte[] data, SOLROTIA.IO.HashType hashType, OperationCanceller oc)
      : base(hashType, oc)
    {
      Data = data;
    }

    public MemHasher(byte[] data, SOLROTIA.IO.HashType hashType)
      : base(hashType, new OperationCanceller())
    {
      Data = data;
    }

    protected override void DoOperationWork()
    {
      // Null data is only detected here, when the operation runs, not in the constructor.
      if (Data == null)
      {
        throw new ArgumentNullException("Data cannot be null.");
      }

      Hash = string.Empty;
      using (MemoryStream ms = new MemoryStream(Data))
      {
        Hash = HashStream(ms);
      }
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
  }
}
