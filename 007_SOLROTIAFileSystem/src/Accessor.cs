/*
 * Reads a file's access rules into serializable AccessRule2 values and applies such values back to
 * a file, resolving each account name against the accounts on this machine. GetAccessRules
 * converts every explicit and inherited rule. SetAccessRules builds a fresh FileSecurity from the
 * list, mapping names through WMI account lookups, the NT AUTHORITY, NT SERVICE and BUILTIN
 * prefixes, or the current user's domain, then writes it in one call. The remaining static methods
 * pass straight through to File and IO.File.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Collections;
using System.Collections.Generic;
using System.Management;


namespace SOLROTIA.FileSystem
{
	public class Accessor
    {
        private const string NTAUTHORITY = @"NT AUTHORITY\";
        private const string NTSERVICE = @"NT SERVICE\";
        private const string NTBUILTIN = @"BUILTIN";

        public static List<AccessRule2> GetAccessRules(string fileName)
        {
            // A null name or a file that cannot be found gives an empty list rather than an
            // exception.
            if (fileName == null | !Exists(fileName))
                return new List<AccessRule2>();

            FileSecurity fileSec = GetAccessControl(fileName);
            // Includes both explicit and inherited rules and translates each SID to an account
            // name, which becomes IdentityReferenceValue.
            AuthorizationRuleCollection rules =
                fileSec.GetAccessRules(true, true, typeof(NTAccount));

            List<AccessRule2> outgoingRules = new List<AccessRule2>();

            IEnumerator i = rules.GetEnumerator();
            while (i.MoveNext())
            {
                FileSystemAccessRule fileRule = (FileSystemAccessRule)i.Current;

                AccessRule2 serializableFileRule = new AccessRule2(
                    fileRule.AccessControlType,
                    fileRule.FileSystemRights,
                    fileRule.IdentityReference.Value,
                    fileRule.InheritanceFlags,
                    fileRule.IsInherited,
                    fileRule.PropagationFlags);
                
                outgoingRules.Add(serializableFileRule);
            }

            return outgoingRules;
        }

        /// <summary>
        /// Returns the rules whose account could not be resolved on this machine; these are left
        /// out of what is written, and every resolved rule is added. The IsInherited value of each
        /// rule has no parameter in the FileSystemAccessRule constructor used below and is not
        /// passed on.
        /// </summary>
        public static List<AccessRule2> SetAccessRules(string fileName, List<AccessRule2> accessRules)
        {
            String localName = String.Empty;
            FileSystemAccessRule rule;
            string identityName = string.Empty;
            string identityNameToUse = string.Empty;

            List<AccessRule2> ret = new List<AccessRule2>();

            // Starts with no rules, so the rule set written below holds only the rules added in
            // this loop, not the file's current explicit rules.
            FileSecurity fileSecurity = new FileSecurity();

            for (int addinRule = 0; addinRule < accessRules.Count; addinRule++)
            {
                identityName = accessRules[addinRule].IdentityReferenceValue;
                int windowsDomainIndex = identityName.IndexOf('\\');
                // Keeps the backslash: OLDPC\alice gives \alice and a bare alice also gives
                // \alice, so the part can be appended to any domain or machine prefix.
                string accountPart = windowsDomainIndex < 0
                    ? "\\" + identityName
                    : identityName.Substring(windowsDomainIndex);

                // A name that exists as given, or one under NT AUTHORITY or NT SERVICE, is used
                // unchanged. Otherwise the BUILTIN form is tried, then the current user's domain.
                if (UserOrGroupExists(identityName) ||
                    identityName.StartsWith(NTAUTHORITY) ||
                    identityName.StartsWith(NTSERVICE))
                {
                    identityNameToUse = accessRules[addinRule].IdentityReferenceValue;
                }
                else if (identityName == (localName = (NTBUILTIN + accountPart)))
                {
                    // Reached only when the identity already reads BUILTIN plus its account part,
                    // e.g. BUILTIN\Administrators, so the name is used as it stands.
                    identityNameToUse = localName;
                }
                else
                {
                    // Rebinds the account to the domain or machine of the running process: with
                    // current user WORKPC\bob, OLDPC\alice is checked as WORKPC\alice. A bare name
                    // keeps its original text when this check succeeds.
                    WindowsIdentity wi = WindowsIdentity.GetCurrent();

                    string userNameToCheck = wi.Name.Substring(0, wi.Name.IndexOf('\\')) +
                        accountPart;

                    if (UserOrGroupExists(userNameToCheck))
                    {
                        identityNameToUse = windowsDomainIndex < 0 ? identityName : userNameToCheck;
                    }
                }

                // An empty name means no branch resolved the account, so the rule is reported back
                // instead of being added.
                if (identityNameToUse == string.Empty)
                {
                    ret.Add(accessRules[addinRule]);
                    continue;
                }

                rule = new FileSystemAccessRule(
                    identityNameToUse,
                    accessRules[addinRule].FileSystemRights,
                    accessRules[addinRule].InheritanceFlags,
                    accessRules[addinRule].PropagationFlags,
                    accessRules[addinRule].AccessControlType);

                fileSecurity.AddAccessRule(rule);
                // identityNameToUse is declared outside the loop. Clearing it here stops a
                // resolved name from being reused by a later rule that fails every check.
                identityNameToUse = string.Empty;
            }

            // One write for the whole list, after every rule has been resolved.
            SetAccessControl(fileName, fileSecurity);

            return ret;
        }
        #region Locals
        private static bool UserOrGroupExists(string nameOfUserOrGroup)
        {
            // Compares against the Caption of each Win32_Account instance.
            if (WMIPropertyExists("Win32_Account", "Caption", nameOfUserOrGroup))
                return true;

            return false;
        }

        /// <summary>
        /// Enumerates every instance of the WMI class and compares the property with ordinal,
        /// case-sensitive string equality, so alice and ALICE differ. Any exception during the
        /// query or enumeration is swallowed and reads as not found.
        /// </summary>
        private static bool WMIPropertyExists(string queryString, string propertyString, string findString)
        {
            try
            {
                string result = string.Empty;
                SelectQuery accountsSearcher = new SelectQuery(queryString);

                ManagementObjectSearcher accountQuerier = new ManagementObjectSearcher(accountsSearcher);
                ManagementObjectCollection accounts = accountQuerier.Get();

                foreach (ManagementObject account in accounts)
                {
                    result = (string)account[propertyString];
                    if (result == findString)
                        return true;
                }
                accountQuerier.Dispose();
                accounts.Dispose();
            }
            catch
            {
            }
            return false;
        }

		#endregion
		
		#region Pass it along
        /// <summary>
        /// GetAccessRules uses this to return an empty list for a missing file.
        /// </summary>
        public static bool Exists(string fileName)
        {
            return IO.File.Exists(fileName);
        }

		public static FileSecurity GetAccessControl(string fileName)
		{
			return File.GetAccessControl(fileName);
		}
		public static FileSecurity GetAccessControl(string fileName, AccessControlSections sections)
		{
			return File.GetAccessControl(fileName, sections);
		}

		/// <summary>
		/// Writes the supplied security object to the file. SetAccessRules relies on this as its
		/// single write.
		/// </summary>
		public static void SetAccessControl(string fileName, FileSecurity fileSecurity)
		{
			File.SetAccessControl(fileName, fileSecurity);
		}

        public static void SetAttributes(string fileName, FileAttributes fileAttributes)
        {
            File.SetAttributes(fileName, fileAttributes);
        }
		#endregion
	}
}
