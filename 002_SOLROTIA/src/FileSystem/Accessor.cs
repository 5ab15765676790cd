/*
 * Reads and replaces the access-control rules of a file as plain AccessRule2 values, and
 * serializes single rules with BinaryFormatter. GetAccessRules copies every explicit and inherited
 * rule, with its identity translated to an account name. SetAccessRules resolves each rule's
 * account through a WMI lookup of Win32_Account, builds a new FileSecurity from the rules it can
 * resolve, writes it in one call and returns the rules it dropped. AccessRuleBinder limits
 * deserialization to the types that make up an AccessRule2, and AccessRule2 keeps its last
 * serialization failure in one static field.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Principal;
using System.Security.AccessControl;
using System.Management;
using SOLROTIA.IO;

namespace SOLROTIA.FileSystem
{
    public class Accessor
    {
        /// <summary>
        /// Prefixes of system account namespaces that SetAccessRules accepts without a WMI lookup;
        /// NTBUILTIN has no backslash because it is joined to the \name part of the account.
        /// </summary>
        private const string NTAUTHORITY = @"NT AUTHORITY\";
        private const string NTSERVICE = @"NT SERVICE\";
        private const string NTBUILTIN = @"BUILTIN";

        /// <summary>
        /// Gets a list of all Allow and Deny access rules associated with the file or directory.
        /// </summary>
        /// <param name="fileName">Name of the file or directory to get access rules for.</param>
        public static List<AccessRule2> GetAccessRules(string fileName)
        {
            // A null name or a missing file yields an empty list rather than an exception.
            if (fileName == null || !Accessor.Exists(fileName))
                return new List<AccessRule2>();

            FileSecurity fileSecurity = GetAccessControl(fileName);
            // Both explicit and inherited rules are included, and identities come back as
            // NTAccount names of the form DOMAIN\name rather than SIDs.
            AuthorizationRuleCollection rules = fileSecurity.GetAccessRules(true, true, typeof(NTAccount));
            List<AccessRule2> accessRules = new List<AccessRule2>();
            foreach (FileSystemAccessRule fsar in rules)
            {
                // Each rule becomes an AccessRule2 copy that holds only the identity's string, so
                // the result no longer depends on the FileSecurity object.
                AccessRule2 accessRule = new AccessRule2(fsar.AccessControlType, fsar.FileSystemRights,
                    fsar.IdentityReference.Value,
                    fsar.InheritanceFlags, fsar.IsInherited, fsar.PropagationFlags);
                accessRules.Add(accessRule);
            }
            return accessRules;
        }

        /// <summary>
        /// Sets a list of all Allow and Deny access rules to be associated with the specified file or directory.
        /// Removes all access rules for file or directory that are not in the list.
        /// </summary>
        /// <param name="fileName">Name of the file or directory to set access rules for.</param>
        public static List<AccessRule2> SetAccessRules(string fileName, List<AccessRule2> accessRules)
        {
            // accntName must be empty at the start of every pass, because an empty value is how
            // the loop detects an account it could not resolve.
            string builtInNTAccountName = string.Empty;
            string account = string.Empty;
            string accntName = string.Empty;
            FileSecurity fileSecurity = new FileSecurity();
            List<AccessRule2> invalidAccounts = new List<AccessRule2>();
            for (int i = 0; i < accessRules.Count; i++)
            {
                account = accessRules[i].IdentityReferenceValue; 
                // Lookups below use the "\name" part; a name with no domain part is used as "\name".
                int index = account.IndexOf('\\');
                string accountPart = index < 0 ? "\\" + account : account.Substring(index);
                // First choice: the name as given exists in WMI, or it lies in the NT AUTHORITY or
                // NT SERVICE namespaces, which are taken as they are.
                if (UserOrGroupExists(account) || 
                    account.StartsWith(NTAUTHORITY) || account.StartsWith(NTSERVICE))
                {
                    accntName = accessRules[i].IdentityReferenceValue; 
                } 
                else if (account == (builtInNTAccountName = NTBUILTIN + accountPart))
                {
                    // Taken when the account is already written as BUILTIN\name: for
                    // BUILTIN\Users, accountPart is \Users and the joined name equals the account.
                    accntName = builtInNTAccountName;
                }
                else
                {
                    // Last resort: try the name on the local machine, whose name is the part of
                    // the current process identity before its backslash, e.g. HOST from HOST\svc.
                    WindowsIdentity windowsId = WindowsIdentity.GetCurrent();
                    string localMachineName = windowsId.Name.Substring(0, windowsId.Name.IndexOf('\\'));
                    string localAccount = localMachineName + accountPart;
                    // For a bare name such as svc, the rule keeps svc once HOST\svc is found; a
                    // name given with another domain, e.g. OTHER\svc, is rewritten to HOST\svc. If
                    // the lookup fails, accntName stays empty.
                    if (UserOrGroupExists(localAccount))
                        accntName = index < 0 ? account : localAccount;                    
                }

                // Unresolved rules are collected and skipped, so they are absent from the security
                // descriptor that gets written.
                if (accntName == string.Empty)
                {
                    invalidAccounts.Add(accessRules[i]);
                    continue;
                }
                // Rights, inheritance, propagation and the allow/deny type are carried over into
                // the new FileSecurity.
                FileSystemAccessRule accessRule = new FileSystemAccessRule(accntName,
                accessRules[i].FileSystemRights, accessRules[i].InheritanceFlags,
                accessRules[i].PropagationFlags, 
                accessRules[i].AccessControlType);
                fileSecurity.AddAccessRule(accessRule);
                // Reset so that the next pass starts again with the empty marker.
                accntName = string.Empty;
            }

            // fileSecurity started empty, so this write replaces the file's rule set with exactly
            // the accepted rules.
            SetAccessControl(fileName, fileSecurity);
            return invalidAccounts;
        }

        private static bool UserOrGroupExists(string nameOfUserOrGroup)
        {
            // Matches against the Caption property of Win32_Account, comparing whole strings with
            // exact case.
            if (WMIPropertyExists("Win32_Account", "Caption", nameOfUserOrGroup))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Scans every instance of the WMI class named in queryString and returns true on the first
        /// one whose propertyString value equals findString; any exception during the query or the
        /// read yields false.
        /// </summary>
        private static bool WMIPropertyExists(string queryString, string propertyString, string findString)
        {
            try
            {
                string name = string.Empty;
                SelectQuery query = new SelectQuery(queryString);
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
                ManagementObjectCollection collection = searcher.Get();
                foreach (ManagementObject oReturn in collection)
                {
                    name = (string)oReturn[propertyString];
                    if (name == findString)
                        return true;
                }
                searcher.Dispose();
                collection.Dispose();
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Determines whether the specified file exists.
        /// </summary>
        public static bool Exists(string fileName)
        {
            // Goes through SOLROTIA.IO.File, while the access-control methods below call
            // System.IO.File directly.
            return SOLROTIA.IO.File.Exists(fileName);
        }

        public static FileSecurity GetAccessControl(string fileName)
        {
            return System.IO.File.GetAccessControl(fileName);
        }

        public static FileSecurity GetAccessControl(string fileName, AccessControlSections sections)
        {
            return System.IO.File.GetAccessControl(fileName, sections);
        }

        public static void SetAccessControl(string fileName, FileSecurity fileSecurity)
        {
            System.IO.File.SetAccessControl(fileName, fileSecurity);
        }

        public static void SetAttributes(string fileName, FileAttributes fileAttributes)
        {
            System.IO.File.SetAttributes(fileName, fileAttributes);
        }
    }

    /// <summary>
    /// Used by AccessRule2.Deserialize: maps each type name in the stream to one of the listed
    /// types and throws for any other type.
    /// </summary>
    internal sealed class AccessRuleBinder : System.Runtime.Serialization.SerializationBinder
    {
        private static readonly Type[] AllowedTypes =
        {
            typeof(AccessRule2),
            typeof(AccessControlType),
            typeof(FileSystemRights),
            typeof(InheritanceFlags),
            typeof(PropagationFlags),
            typeof(string),
            typeof(bool)
        };

        public override Type BindToType(string assemblyName, string typeName)
        {
            foreach (Type allowedType in AllowedTypes)
            {
                // The match uses the full type name only; assemblyName is not consulted.
                if (allowedType.FullName == typeName)
                    return allowedType;
            }
            throw new System.Runtime.Serialization.SerializationException("Unexpected type in stream: " + typeName);
        }
    }

    /// <summary>
    /// Value copy of one file-system access rule; all fields are readonly and are set only by its
    /// constructors.
    /// </summary>
    [Serializable]
    public struct AccessRule2 : System.Runtime.Serialization.ISerializable
    {
        #region ISerializable Implementation
        /// <summary>
        /// One static slot shared by every instance and caller; it is overwritten on each failure
        /// and not cleared on success, so it holds only the most recent error.
        /// </summary>
        [NonSerialized]
        private static System.Exception serializationError = null;

        public static System.Exception SerialiationError
        {
            get { return serializationError; }
        }

        /// <summary>
        /// Returns false both for a null stream and for a formatter failure; only the formatter
        /// failure records an error in SerialiationError.
        /// </summary>
        public static bool Serialize(AccessRule2 fileRule, System.IO.Stream serializationStream)
        {
            if (serializationStream != null)
            {
                try
                {
                    System.Runtime.Serialization.Formatters.Binary.BinaryFormatter serializer = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                    serializer.Serialize(serializationStream, fileRule);
                    return true;
                }
                catch (System.Exception e)
                {
                    serializationError = e;
                    return false;
                }
            }
            return false;
        }

        /// <summary>
        /// On a null stream or any failure this returns default(AccessRule2), whose
        /// IdentityReferenceValue is null; only SerialiationError tells that result apart from a
        /// real rule.
        /// </summary>
        public static AccessRule2 Deserialize(System.IO.Stream deserializationStream)
        {
            if (deserializationStream != null)
            {
                try
                {
                    System.Runtime.Serialization.Formatters.Binary.BinaryFormatter deserializer = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
                    deserializer.Binder = new AccessRuleBinder();
                    return (AccessRule2)deserializer.Deserialize(deserializationStream);
                }
                catch (System.Exception e)
                {
                    serializationError = e;
                }
            }
            return default(AccessRule2);
        }


        /// <summary>
        /// The formatter calls this with the values GetObjectData stored under the same keys; a
        /// missing or wrongly typed value sets every field to the fallback below.
        /// </summary>
        private AccessRule2(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            try
            {
                AccessControlType = (System.Security.AccessControl.AccessControlType)info.GetValue("AccessControlType", typeof(System.Security.AccessControl.AccessControlType));
                FileSystemRights = (System.Security.AccessControl.FileSystemRights)info.GetValue("FileSystemRights", typeof(System.Security.AccessControl.FileSystemRights));
                IdentityReferenceValue = (string)info.GetValue("IdentityReferenceValue", typeof(string));
                InheritanceFlags = (System.Security.AccessControl.InheritanceFlags)info.GetValue("InheritanceFlags", typeof(System.Security.AccessControl.InheritanceFlags));
                IsInherited = (bool)info.GetValue("IsInherited", typeof(bool));
                PropagationFlags = (System.Security.AccessControl.PropagationFlags)info.GetValue("PropagationFlags", typeof(System.Security.AccessControl.PropagationFlags));
            }
            catch (System.Exception e)
            {
                // Fallback: a Deny rule for Read with an empty identity, with the error kept in
                // the shared static field.
                this.AccessControlType = System.Security.AccessControl.AccessControlType.Deny;
                this.FileSystemRights = System.Security.AccessControl.FileSystemRights.Read;
                this.IdentityReferenceValue = string.Empty;
                this.InheritanceFlags = System.Security.AccessControl.InheritanceFlags.None;
                this.IsInherited = false;
                this.PropagationFlags = System.Security.AccessControl.PropagationFlags.None;
                serializationError = e;
            }
        }

        /// <summary>
        /// Writes the six fields under fixed keys that the serialization constructor reads back;
        /// renaming a key stops existing streams from being read.
        /// </summary>
        public void GetObjectData(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
        {
            try
            {
                info.AddValue("AccessControlType", this.AccessControlType);
                info.AddValue("FileSystemRights", this.FileSystemRights);
                info.AddValue("IdentityReferenceValue", this.IdentityReferenceValue);
                info.AddValue("InheritanceFlags", this.InheritanceFlags);
                info.AddValue("IsInherited", this.IsInherited);
                info.AddValue("PropagationFlags", this.PropagationFlags);
            }
            catch (System.Exception e)
            {
                serializationError = e;
            }
        }
        #endregion

        public readonly AccessControlType AccessControlType;

        public readonly FileSystemRights FileSystemRights;

        public readonly string IdentityReferenceValue;

        public readonly InheritanceFlags InheritanceFlags;

        public readonly bool IsInherited;

        public readonly PropagationFlags PropagationFlags;

        /// <summary>
        /// Builds a rule from explicit values; GetAccessRules fills it from each
        /// FileSystemAccessRule.
        /// </summary>
        public AccessRule2(AccessControlType accessCtrlType, FileSystemRights fileSystemRights, string identityReferenceValue, InheritanceFlags inheritanceFlags, bool isInherited, PropagationFlags propagationFlags)
        {
            AccessControlType = accessCtrlType;
            FileSystemRights = fileSystemRights;
            IdentityReferenceValue = identityReferenceValue;
            InheritanceFlags = inheritanceFlags;
            IsInherited = isInherited;
            PropagationFlags = propagationFlags; 
        }
    }
}
