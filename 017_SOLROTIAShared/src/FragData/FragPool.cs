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
    internal sealed class FragPool {
        private static ObjectPool<Frag> _pool = new ObjectPool<Frag>(100);

        /// <summary>
        /// The data array is stored as given, not copied.
        /// </summary>
        public static Frag Get(Guid sourceFileGuid, int chunkId, int fragId, byte[] data) {
            Frag frag = FragPool.Get();

            frag.Description = FragDescriptionPool.Get(sourceFileGuid, chunkId, fragId);
            frag.Data = data;

            return frag;
        }

        public static Frag Get(BinaryReader reader) {
            Frag frag = FragPool.Get();

            frag.Initialize(reader);

            return frag;
        }

        private static Frag Get() {
            Frag frag = _pool.Get();

            if (null == frag) {
                frag = new Frag();
            }

            return frag;
        }

        /// <summary>
        /// Frees the description too and clears the data reference, so a caller must not keep
        /// either after Free.
        /// </summary>
        public static void Free(Frag item) {
            if (item != null) {
                FragDescriptionPool.Free(item.Description);
                item.Data = null;
                _pool.Free(item);
            }
        }

        public static void LogStats() {
            _pool.LogStats();
        }
    }
}
