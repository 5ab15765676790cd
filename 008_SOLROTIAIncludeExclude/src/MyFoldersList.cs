/*
 * Builds the set of well-known user folders (desktop, documents, music, pictures, videos) that
 * exist on one drive, returned without their drive prefix. Candidates come from three sources:
 * profile directories listed under the machine ProfileList key, public and default profile
 * directories derived from environment variables, and Shell Folders values in each hive loaded
 * under HKEY_USERS. A candidate is kept only if it starts with DriveCaption, compared
 * case-insensitively, and exists on disk. Its first two characters are then dropped and it goes
 * into a HashSet, which removes exact duplicates. Every enumeration reruns the whole scan, so
 * results reflect the registry and file system at that moment.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using System.IO;
using SOLROTIA.Common.Computer;

namespace SOLROTIA.IncludeExclude
{
    public class MyFoldersList : IEnumerable<string>
    {
        readonly string DriveCaption = null;

        public MyFoldersList(string driveCaption) { DriveCaption = driveCaption; }

        public IEnumerator<string> GetEnumerator() { return GetMyFoldersList().GetEnumerator(); }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() { return GetMyFoldersList().GetEnumerator(); }

        public IEnumerable<string> GetMyFoldersList()
        {
            HashSet<string> myFolders = new HashSet<string>();
            List<string> roots = new List<string>();
            RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
            if (key != null)
            {
                foreach (string subkey in key.GetSubKeyNames())
                {
                    using (RegistryKey profile = key.OpenSubKey(subkey))
                    {
                        if (profile != null)
                        {
                            object value = profile.GetValue("ProfileImagePath");
                            if (value != null)
                            {
                                string directory = (string)value;
                                if (directory.StartsWith(System.Environment.GetEnvironmentVariable("WINDIR")) ||
                                    directory.EndsWith("LocalService") ||
                                    directory.EndsWith("NetworkService"))
                                {
                                    // skip the system and service profile directories
                                    continue;
                                }
                                roots.Add(directory);
                            }
                        }
                    }
                }
            }
            bool isXP = LocalMachine.IsXP;
            string publicDirectory = "";
            string defaultDirectory = "";
            string[] subPaths = null;
            // On XP only Desktop and My Documents are probed beneath each root, and
            // defaultDirectory is left as an empty string.
            if (isXP)
            {
                publicDirectory = System.Environment.GetEnvironmentVariable("ALLUSERSPROFILE");
                publicDirectory = publicDirectory.Replace("ALLUSERSPROFILE", "Default User");
                subPaths = new string[] { @"\Desktop", @"\My Documents" };
            }
            else
            {
                publicDirectory = System.Environment.GetEnvironmentVariable("Public");
                // Replace changes every occurrence, so C:\Users\Public becomes C:\Users\Default.
                defaultDirectory = publicDirectory.Replace("Public", "Default");

                subPaths = new string[] { @"\Desktop", @"\Music", @"\Pictures", @"\Videos", @"\Documents" };
            }
            roots.Add(publicDirectory);
            roots.Add(defaultDirectory);

            foreach (string root in roots)
            {
                foreach (string subpath in subPaths)
                {
                    // Subpaths carry their own leading backslash, so root C:\Users\Public plus
                    // \Music gives C:\Users\Public\Music.
                    string path = string.Format("{0}{1}", root, subpath);
                    if (path.ToLower().StartsWith(DriveCaption.ToLower())
                        && Directory.Exists(path))
                    {
                        // Drops the drive letter and colon: C:\Users\Public\Music is stored as
                        // \Users\Public\Music.
                        myFolders.Add(path.Substring(2));
                    }
                }
            }

            // now search all user hives, if they're there
            subPaths = new string[] { @"Desktop", @"My Music", @"My Pictures", @"My Video", @"Personal" };
            // Only hives currently loaded under HKEY_USERS are visible here; other profiles
            // contribute only through the roots gathered above.
            foreach (string sid in Registry.Users.GetSubKeyNames())
            {
                RegistryKey userKey = Registry.Users.OpenSubKey(@sid + @"\Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders");
                if (userKey == null) continue;
                foreach (string subpath in subPaths)
                {
                    // These are the Shell Folders value names for the desktop, music, pictures,
                    // video and documents folders; a missing value is skipped.
                    object value = userKey.GetValue(subpath);
                    if (value != null)
                    {
                        string path = value.ToString();
                        if (!string.IsNullOrEmpty(path) && path.ToLower().StartsWith(DriveCaption.ToLower()) && Directory.Exists(path))
                        {
                            myFolders.Add(value.ToString().Substring(2));
                        }
                    }
                }
            }
            return myFolders;
        }
    }
}
