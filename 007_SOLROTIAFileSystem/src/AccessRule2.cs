/*
 * Carries the fields of a file system access rule in a form BinaryFormatter can write and read,
 * with the account kept as a plain string instead of an identity object. Serialize writes one rule
 * to a stream. Deserialize reads one back through a binder that admits only this struct and the
 * enum types of its fields. Both static methods, the serialization constructor and GetObjectData
 * report failures by storing the exception in one static field instead of throwing, so callers
 * check the return value or SerialiationError after a call.
 */
using System;
using System.IO;
using System.Security;
using System.Security.AccessControl;
using System.Security.Principal;

using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;

namespace SOLROTIA.FileSystem
{
    /// <summary>
    /// Implements ISerializable so the field names written by GetObjectData match the names the
    /// private constructor reads back.
    /// </summary>
    [Serializable]
    public struct AccessRule2 : ISerializable
    {
        /// <summary>
        /// Shared by every instance and thread. It is assigned only when a step fails and is not
        /// reset on success, so it holds the most recent failure from any rule.
        /// </summary>
        [NonSerialized]
        static private Exception serializationError = null;

        public readonly AccessControlType AccessControlType;
        public readonly FileSystemRights FileSystemRights;
        public readonly String IdentityReferenceValue;
        public readonly InheritanceFlags InheritanceFlags;
        public readonly Boolean IsInherited;
        public readonly PropagationFlags PropagationFlags;

        public AccessRule2(
            AccessControlType accessCtrlType,
            FileSystemRights fileSystemRights,
            string identityReferenceValue,
            InheritanceFlags inheritanceFlags,
            bool isInherited,
            PropagationFlags propagationFlags)
        {
            AccessControlType = accessCtrlType;
            FileSystemRights = fileSystemRights;
            IdentityReferenceValue = identityReferenceValue;
            InheritanceFlags = inheritanceFlags;
            IsInherited = isInherited;
            PropagationFlags = propagationFlags;
        }

        static public Exception SerialiationError { get { return serializationError; } }

        /// <summary>
        /// A null stream gives false without any write. A BinaryFormatter failure gives false after
        /// the exception is recorded. True means one complete rule was written.
        /// </summary>
        static public bool Serialize(AccessRule2 fileRule, Stream serializationStream)
        {
            if (serializationStream != null)
            {
                try
                {
                    BinaryFormatter bin = new BinaryFormatter();
                    bin.Serialize(serializationStream, fileRule);
                    return true;
                }
                catch (Exception e)
                {
                    serializationError = e;
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// A null stream and any failure both return default(AccessRule2), which has a null
        /// identity string and zero-valued enums. Check SerialiationError to tell a failure from a
        /// rule that was read.
        /// </summary>
        static public AccessRule2 Deserialize(Stream deserializationStream)
        {
            if (deserializationStream != null)
            {
                try
                {
                    BinaryFormatter bin = new BinaryFormatter();
                    // The binder rejects any other type named in the stream. That rejection is a
                    // SerializationException, which the catch below records.
                    bin.Binder = new AccessRuleBinder();
                    return (AccessRule2)bin.Deserialize(deserializationStream);
                }
                catch (Exception e)
                {
                    serializationError = e;
                }
            }

            return default(AccessRule2);
        }

        //
        // Only the rule and the types of its members may be read back.
        //
        private sealed class AccessRuleBinder : SerializationBinder
        {
            /// <summary>
            /// Matches on the full type name alone and ignores assemblyName, so the rule still
            /// binds when the assembly name recorded in the stream differs.
            /// </summary>
            public override Type BindToType(string assemblyName, string typeName)
            {
                Type[] allowedTypes = new Type[]
                {
                    typeof(AccessRule2),
                    typeof(AccessControlType),
                    typeof(FileSystemRights),
                    typeof(InheritanceFlags),
                    typeof(PropagationFlags)
                };

                foreach (Type allowedType in allowedTypes)
                {
                    if (allowedType.FullName == typeName)
                        return allowedType;
                }

                throw new SerializationException("Unexpected type in stream: " + typeName);
            }
        }

        //
        // ISerializable Members
        //

        private AccessRule2(SerializationInfo info, StreamingContext context)
        {
            // BinaryFormatter calls this when reading, and each key must match one written by
            // GetObjectData. If any value is missing or of the wrong type, every readonly field is
            // still assigned, as the language requires: the fallback is a Deny rule for Read with
            // an empty account, and the exception is kept in serializationError.
            try
            {
                AccessControlType = (AccessControlType)info.GetValue("AccessControlType", typeof(AccessControlType));
                FileSystemRights = (FileSystemRights)info.GetValue("FileSystemRights", typeof(FileSystemRights));
                IdentityReferenceValue = (string)info.GetValue("IdentityReferenceValue", typeof(string));
                InheritanceFlags = (InheritanceFlags)info.GetValue("InheritanceFlags", typeof(InheritanceFlags));
                IsInherited = (bool)info.GetValue("IsInherited", typeof(bool));
                PropagationFlags = (PropagationFlags)info.GetValue("PropagationFlags", typeof(PropagationFlags));
            }
            catch (Exception e)
            {
                AccessControlType = AccessControlType.Deny;
                FileSystemRights = FileSystemRights.Read;
                IdentityReferenceValue = string.Empty;
                InheritanceFlags = InheritanceFlags.None;
                IsInherited = false;
                PropagationFlags = PropagationFlags.None;
                serializationError = e;
            }
        }

        /// <summary>
        /// Writes the six fields under fixed names. Renaming a key here without the matching change
        /// in the private constructor makes reading fall back to the Deny defaults.
        /// </summary>
        public void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            try
            {
                info.AddValue("AccessControlType", AccessControlType);
                info.AddValue("FileSystemRights", FileSystemRights);
                info.AddValue("IdentityReferenceValue", IdentityReferenceValue);
                info.AddValue("InheritanceFlags", InheritanceFlags);
                info.AddValue("IsInherited", IsInherited);
                info.AddValue("PropagationFlags", PropagationFlags);
            }
            catch (Exception e)
            {
                serializationError = e;
            }
        }

    }
}
