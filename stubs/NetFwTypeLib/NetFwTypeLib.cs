// Stand-in for the Windows Firewall COM library (NetFwTypeLib interop, HNetCfg.FwMgr and
// HNetCfg.FwAuthorizedApplication), which this machine does not have: the interfaces FirewallEnabler
// calls, and classes for the two COM class IDs it creates. The current profile lives in a text file,
// <CommonApplicationData>/NetFw/profile.txt: a first line "FirewallEnabled=true|false" (true when
// the file is first made, as Windows ships), then one "name<TAB>image path" line per authorized
// application, keyed by the image path as Windows keys them.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace NetFwTypeLib
{
    public interface INetFwMgr
    {
        INetFwPolicy LocalPolicy { get; }
    }

    public interface INetFwPolicy
    {
        INetFwProfile CurrentProfile { get; }
    }

    public interface INetFwProfile
    {
        bool FirewallEnabled { get; }
        INetFwAuthorizedApplications AuthorizedApplications { get; }
    }

    public interface INetFwAuthorizedApplications
    {
        void Add(INetFwAuthorizedApplication app);
    }

    public interface INetFwAuthorizedApplication
    {
        string Name { get; set; }
        string ProcessImageFileName { get; set; }
    }

    /// <summary>
    /// The classes behind the COM class IDs HNetCfg.FwMgr and HNetCfg.FwAuthorizedApplication.
    /// </summary>
    public static class FwClasses
    {
        public static Type GetTypeFromCLSID(Guid clsid)
        {
            if (clsid == new Guid("{304CE942-6E39-40D8-943A-B913C40C9CD4}"))
                return typeof(FwMgr);
            if (clsid == new Guid("{EC9846B3-2762-4A6B-A214-6ACB603462D2}"))
                return typeof(FwAuthorizedApplication);
            return Type.GetTypeFromCLSID(clsid);
        }
    }

    public class FwAuthorizedApplication : INetFwAuthorizedApplication
    {
        public string Name { get; set; }
        public string ProcessImageFileName { get; set; }
    }

    public class FwMgr : INetFwMgr, INetFwPolicy, INetFwProfile, INetFwAuthorizedApplications
    {
        private static readonly object FileLock = new object();

        private static string ProfilePath
        {
            get { return Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "NetFw"), "profile.txt"); }
        }

        public INetFwPolicy LocalPolicy { get { return this; } }

        public INetFwProfile CurrentProfile { get { return this; } }

        public INetFwAuthorizedApplications AuthorizedApplications { get { return this; } }

        public bool FirewallEnabled
        {
            get { return ReadLines()[0].Trim().Equals("FirewallEnabled=true", StringComparison.OrdinalIgnoreCase); }
        }

        public void Add(INetFwAuthorizedApplication app)
        {
            lock (FileLock)
            {
                List<string> lines = ReadLines();
                lines.RemoveAll(l => l.Split('\t').Last() == app.ProcessImageFileName);
                lines.Add(app.Name + "\t" + app.ProcessImageFileName);
                File.WriteAllLines(ProfilePath, lines.ToArray());
            }
        }

        private static List<string> ReadLines()
        {
            lock (FileLock)
            {
                if (!File.Exists(ProfilePath))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(ProfilePath));
                    File.WriteAllText(ProfilePath, "FirewallEnabled=true\n");
                }
                return File.ReadAllLines(ProfilePath).ToList();
            }
        }
    }
}
