using System;
using System.Collections.Generic;
using System.IO;
using SOLROTIA.IO.Persistence;
using SOLROTIA.Shared.FragData;

namespace SOLROTIA.Common.Packaging
{
    /// <summary>
    /// A package of frags sent between machines: the version, then hashed frags back to back up to
    /// the end of the stream, as PackageWriter writes it.
    /// </summary>
    public class PackageVPO : VersionedPersistedObject
    {
        public const ushort PackageVersion = 2;

        // Set before the base constructor loads a file into it.
        private readonly List<HashedFrag> _fragList = new List<HashedFrag>();

        public PackageVPO()
        {
        }

        public PackageVPO(string fullPath)
            : base(fullPath)
        {
        }

        public List<HashedFrag> FragList
        {
            get { return _fragList; }
        }

        protected override ushort ObjectVersion
        {
            get { return PackageVersion; }
        }

        /// <summary>
        /// Bytes that do not hold a package are refused with an ArgumentException.
        /// </summary>
        protected override void InternalInitialize(BinaryReader reader)
        {
            if (FileVersion != PackageVersion)
            {
                throw new ArgumentException("Unknown package version " + FileVersion);
            }
            try
            {
                while (reader.BaseStream.Position < reader.BaseStream.Length)
                {
                    _fragList.Add(new HashedFrag(reader));
                }
            }
            catch (ArgumentException)
            {
                throw;
            }
            catch (Exception e)
            {
                throw new ArgumentException("The package is damaged.", e);
            }
        }

        protected override void WriteInternalData(BinaryWriter writer)
        {
            foreach (HashedFrag frag in _fragList)
            {
                frag.WriteData(writer);
            }
        }
    }

    /// <summary>
    /// Names a package received in a restore: "message.sender.RecvPackageV2".
    /// </summary>
    public static class PackageFileNameFormatter
    {
        private const string RecvPackageExt = ".RecvPackageV2";

        public static string GetRecvPackageName(Guid messageID, Guid senderName)
        {
            return string.Format("{0}.{1}{2}", messageID, senderName, RecvPackageExt);
        }

        public static Guid GetPeerNameFromPackageName(string packagePath)
        {
            string name = Path.GetFileName(packagePath);
            if (!name.EndsWith(RecvPackageExt, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("Not a received package: " + packagePath);
            }
            name = name.Substring(0, name.Length - RecvPackageExt.Length);
            return new Guid(name.Substring(name.LastIndexOf('.') + 1));
        }
    }
}
