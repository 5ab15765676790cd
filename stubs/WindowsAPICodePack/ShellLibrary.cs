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

    public sealed class ShellLibrary : IEnumerable<ShellFileSystemFolder>, IDisposable
    {
        private readonly List<ShellFileSystemFolder> _folders;

        private ShellLibrary(IEnumerable<ShellFileSystemFolder> folders)
        {
            _folders = folders.ToList();
        }

        /// <summary>
        /// The library of that name; FileNotFoundException when the user has none.
        /// </summary>
        public static ShellLibrary Load(string libraryName, bool isReadOnly)
        {
            string file = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                @"Microsoft\Windows\Libraries", libraryName + ".library-ms");
            XDocument description = XDocument.Load(file);
            return new ShellLibrary(description.Descendants().Where(element => element.Name.LocalName == "url")
                .Select(url => url.Value.Trim())
                .Where(path => path.Length > 2 && path[1] == ':')
                .Select(path => new ShellFileSystemFolder(path)));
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
