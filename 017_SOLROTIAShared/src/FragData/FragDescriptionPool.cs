/*
 * Hands out FragDescription objects from a shared ObjectPool built with 3000, or creates a new one
 * when the pool returns null. Each object is initialized from arguments or a reader before it is
 * returned. Callers hold the object until they pass it to Free.
 */
using System;
using System.IO;

using SOLROTIA.IO;

namespace SOLROTIA.Shared.FragData {
    public sealed class FragDescriptionPool {
        private static ObjectPool<FragDescription> _pool = new ObjectPool<FragDescription>(3000);

        public static FragDescription Get(Guid sourceGuid, int chunkId, int fragId) {
            FragDescription frag = FragDescriptionPool.Get();

            // If Initialize throws here, the object is not returned to the caller or to the pool.
            frag.Initialize(sourceGuid, chunkId, fragId);

            return frag;
        }

        public static FragDescription Get(BinaryReader reader) {
            FragDescription frag = FragDescriptionPool.Get();

            frag.Initialize(reader);

            return frag;
        }

        private static FragDescription Get() {
            FragDescription frag = _pool.Get();

            if (null == frag) {
                frag = new FragDescription();
            }

            return frag;
        }

        public static void Free(FragDescription item) {
            // Null is ignored, so callers can free without checking first.
            if (item != null) {
                _pool.Free(item);
            }
        }

        public static void LogStats() {
            _pool.LogStats();
        }
    }
}
