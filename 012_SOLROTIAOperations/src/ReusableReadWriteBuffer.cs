/*
 * Hands out 4 MiB byte buffers from a shared static pool. Callers wrap a buffer in a using block
 * so that Dispose returns it for reuse.
 */
using System;
using SOLROTIA.IO;

namespace SOLROTIA.Operations
{
    public sealed class ReusableReadWriteBuffer : IDisposable
    {
        /// <summary>
        /// Shared by all instances, so buffers freed by one copy or hash are reused by the next.
        /// </summary>
        private static ObjectPool<byte[]> _pool = new ObjectPool<byte[]>(2);
        public readonly byte[] Value;

        public ReusableReadWriteBuffer()
        {
            Value = Get();
        }

        /// <summary>
        /// Value must not be used after Dispose, because the same array may then be handed to
        /// another caller.
        /// </summary>
        public void Dispose()
        {
            if (Value != null)
            {
                Free(Value);
            }
        }

        private static byte[] Get()
        {
            byte[] obj = _pool.Get();

            // An empty pool yields null, and a new buffer is then allocated instead of waiting.
            if (obj == null)
            {
                obj = new byte[4 * 1024 * 1024];
            }

            return obj;
        }

        private static void Free(byte[] item)
        {
            if (item != null)
            {
                _pool.Free(item);
            }
        }

        public static void LogStats()
        {
            _pool.LogStats();
        }

        public static void ReleaseAll()
        {
            _pool.ReleaseAll();
        }
    }
}
