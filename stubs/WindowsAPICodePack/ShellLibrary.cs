// A stand-in for the Windows API Code Pack's Shell library classes (Microsoft.WindowsAPICodePack.Shell),
// which no package registry here serves: only the members this repository calls. A Windows library is
// read from its description file, <name>.library-ms in the user's Libraries folder, whose <url>
// elements hold the library's folders.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public class ShellFileSystemFolder
    {
        internal ShellFileSystemFolder(string path)
        {
            Path = path;
        }

        public string Path { get; private set; }

        public string Name
        {
            get { return System.IO.Path.GetFileName(Path.TrimEnd('\\')); }
        }
    }

    /// <summary>
    /// An item of the shell namespace; here, a library in the user's Libraries folder.
    /// </summary>
    public class ShellObject
    {
        internal ShellObject(string name)
        {
            Name = name;
        }

        public string Name { get; private set; }
    }

    /// <summary>
    /// The kind of files a library is set up for (its folderType).
    /// </summary>
    public enum LibraryFolderType
    {
        Generic,
        Documents,
        Music,
        Pictures,
        Videos
    }

    public sealed class ShellLibrary : IEnumerable<ShellFileSystemFolder>, IDisposable
    {
        private static readonly Dictionary<string, LibraryFolderType> FolderTypes = new Dictionary<string, LibraryFolderType>(StringComparer.OrdinalIgnoreCase)
        {
            { "{7d49d726-3c21-4f05-99aa-fdc2c9474656}", LibraryFolderType.Documents },
            { "{94d6ddcc-4a68-4175-a374-bd584a510b78}", LibraryFolderType.Music },
            { "{b3690e58-e961-423b-b687-386ebfd83239}", LibraryFolderType.Pictures },
            { "{5fa96407-7e77-483c-ac93-691d05850de8}", LibraryFolderType.Videos }
        };

        private readonly List<ShellFileSystemFolder> _folders;

        private ShellLibrary(IEnumerable<ShellFileSystemFolder> folders, LibraryFolderType libraryType)
        {
            _folders = folders.ToList();
            LibraryType = libraryType;
        }

        public LibraryFolderType LibraryType { get; private set; }

        /// <summary>
        /// Libraries came with Windows 7 (version 6.1).
        /// </summary>
        public static bool IsPlatformSupported
        {
            get { return Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.OSVersion.Version >= new Version(6, 1); }
        }

        /// <summary>
        /// The user's libraries, one for each description file in the Libraries folder.
        /// </summary>
        public static IEnumerable<ShellObject> LibrariesKnownFolder
        {
            get
            {
                return Directory.Exists(LibrariesPath)
                    ? Directory.GetFiles(LibrariesPath, "*.library-ms").Select(file => new ShellObject(System.IO.Path.GetFileNameWithoutExtension(file))).ToList()
                    : new List<ShellObject>();
            }
        }

        private static string LibrariesPath
        {
            get { return System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), @"Microsoft\Windows\Libraries"); }
        }

        /// <summary>
        /// The library of that name; FileNotFoundException when the user has none.
        /// </summary>
        public static ShellLibrary Load(string libraryName, bool isReadOnly)
        {
            string file = System.IO.Path.Combine(LibrariesPath, libraryName + ".library-ms");
            XDocument description = XDocument.Load(file);
            LibraryFolderType libraryType;
            XElement folderType = description.Descendants().FirstOrDefault(element => element.Name.LocalName == "folderType");
            if (folderType == null || !FolderTypes.TryGetValue(folderType.Value.Trim(), out libraryType))
            {
                libraryType = LibraryFolderType.Generic;
            }
            return new ShellLibrary(description.Descendants().Where(element => element.Name.LocalName == "url")
                .Select(url => url.Value.Trim())
                .Where(path => path.Length > 2 && path[1] == ':')
                .Select(path => new ShellFileSystemFolder(path)), libraryType);
        }

        public IEnumerator<ShellFileSystemFolder> GetEnumerator()
        {
            return _folders.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }
}
