/*
 * A versioned persisted object whose version number is set by the caller and which reads and
 * writes no fields of its own, so it stores nothing beyond what the base class handles.
 */
using System.IO;
using System;

namespace SOLROTIA.IO.Persistence
{
    public class VPOHeader : VersionedPersistedObject
    {
        private UInt16 _objectVersion;

        public VPOHeader(UInt16 objectVersion)
        {
            _objectVersion = objectVersion;
        }

        protected override UInt16 ObjectVersion
        {
            get
            {
                return _objectVersion;
            }
        }

        protected override void InternalInitialize(BinaryReader reader)
        {
            
        }

        protected override void WriteInternalData(BinaryWriter writer)
        {
            
        }
    }
}
