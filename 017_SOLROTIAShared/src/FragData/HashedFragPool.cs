using System;
using System.IO;

using SOLROTIA.IO;

namespace SOLROTIA.Shared.FragData {
    /// <summary>
    /// This pool represents a dangerous condition for memory leaks because
    /// the items need to be returned to the pool otherwise they don't make
    /// "rounds" through the code and likely get trampled in memory.
    /// </summary>
    /// <remarks>
    /// The best thing we can do is make sure the items get returned to the
    /// pool.  The pool is only "active" on the client side of the app where
    /// we have the chance to make sure the item is returned through code.
    /// The bad side of this is that it is active through the test projects
    /// that we run.
    /// </remarks>
    internal sealed class HashedFragPool {
        #region Members

        private static ObjectPool<HashedFrag> _pool = new ObjectPool<HashedFrag>(100);

        #endregion

        /// <summary>
        /// Both the wrapper and its frag come from pools; release them with Free.
        /// </summary>
        public static HashedFrag Get(Guid sourceFileGuid, int chunkId, int fragId, byte[] fragData, string hash) {
            HashedFrag frag = HashedFragPool.Get();

            frag.Fragment = FragPool.Get(sourceFileGuid, chunkId, fragId, fragData);
            frag.Hash = hash;

            return frag;
        }

        public static HashedFrag Get(BinaryReader reader) {
            HashedFrag frag = HashedFragPool.Get();

            frag.Initialize(reader);

            return frag;
        }

        private static HashedFrag Get() {
            HashedFrag frag = _pool.Get();

            if (null == frag) {
                frag = new HashedFrag();
            }

            return frag;
        }

        /// <summary>
        /// Returns the inner frag and its description to their pools but keeps the Hash, so the
        /// next Get overwrites it.
        /// </summary>
        public static void Free(HashedFrag item) {
            if (item != null) {
                FragPool.Free(item.Fragment);
                _pool.Free(item);
            }
        }

        public static void LogStats() {
            _pool.LogStats();
        }
    }
}
