/*
 * Checks that a directory is writable by the current process and, when it is not, hands ownership
 * and full inherited control to the LocalSystem account. The owner, grant and removal helpers each
 * read the directory's ACL, change it in memory and write it back with SetAccessControl.
 */
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace SOLROTIA.IO
{
    public class DirectoryPermissionsHelper
    {
        public static void SetDirectoryOwner(string directoryName, string account)
        {
            System.IO.DirectoryInfo dInfo = new System.IO.DirectoryInfo(directoryName);
            DirectorySecurity dSecurity = dInfo.GetAccessControl();

            // Add this so we can change owner
            dSecurity.AddAccessRule(new FileSystemAccessRule(account, FileSystemRights.TakeOwnership, AccessControlType.Allow));
            // This first write applies the TakeOwnership grant before the owner change is
            // attempted.
            dInfo.SetAccessControl(dSecurity);

            // Change owner
            dSecurity.SetOwner(new NTAccount(account));

            // Don't inherit from parent, don't copy parent
            dSecurity.SetAccessRuleProtection(true, false);

            // With inheritance blocked and inherited rules dropped, only explicit rules remain, so
            // accounts that had access solely through the parent lose it.
            dInfo.SetAccessControl(dSecurity);
        }

        public static void SetDirectoryPermissions(string directoryName, string account, FileSystemRights systemRight, AccessControlType controlType)
        {
            System.IO.DirectoryInfo dInfo = new System.IO.DirectoryInfo(directoryName);
            DirectorySecurity dSecurity = dInfo.GetAccessControl();

            // ContainerInherit plus ObjectInherit with no propagation limits lets the rule reach
            // the directory, its subdirectories and their files.
            dSecurity.AddAccessRule(new FileSystemAccessRule(account, systemRight, InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, controlType));
            dInfo.SetAccessControl(dSecurity);
        }

        public static void RemoveAccountFromDirectory(string directoryName, string account)
        {
            System.IO.DirectoryInfo dInfo = new System.IO.DirectoryInfo(directoryName);
            DirectorySecurity dSecurity = dInfo.GetAccessControl();

            // Removes the account's allow and deny rules together, whatever rights they carried.
            dSecurity.PurgeAccessRules(new NTAccount(account));
            dInfo.SetAccessControl(dSecurity);
        }

        public static void EnsureDirectoryPermissions(string directory)
        {
            // Ownership is set first because that step also cuts off inherited rules; the
            // full-control grant is then added on top.
            if (!VerifyDirectoryPermissions(directory))
            {
                SetDirectoryOwner(directory, GetSystemUser());
                SetDirectoryPermissions(directory, GetSystemUser(), FileSystemRights.FullControl, AccessControlType.Allow);
            }
        }

        public static string GetSystemUser()
        {
            // Resolving the well-known SID instead of hard-coding a name yields the localized
            // account name, such as NT AUTHORITY\SYSTEM on English systems.
            SecurityIdentifier systemSid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            NTAccount system = (NTAccount)systemSid.Translate(typeof(NTAccount));

            return system.Value;
        }
        
        public static bool VerifyDirectoryPermissions(string directoryName)
        {
            bool success = false;
            try
            {
                // A real write is used as the test because it reflects effective rights, including
                // any deny rules.
                string file = Path.Combine(directoryName, "verify.verify");
                string test = "TESTTEST";

                using (System.IO.FileStream fs = File.OpenWrite(file))
                {
                    // Seeking to the end appends, so an existing file with this name is not
                    // overwritten before it is deleted below.
                    fs.Position = fs.Length;
                    using (TextWriter writer = new StreamWriter(fs))
                    {
                        writer.Write(test);
                    }
                }

                File.Delete(file);
                success = true;
            }
            catch
            {
                // Any failure, including a missing directory or a locked probe file, counts as not
                // writable.
                success = false;
            }
            return success;
        }
    }
}
