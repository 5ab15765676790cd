using System.IO;
using SOLROTIA.Common.Threading;
using SOLROTIA.IO;
using SOLROTIA.Logging;
using SOLROTIA.Operations.BaseOperations;
using File = SOLROTIA.IO.File;
using FileAccess = SOLROTIA.IO.FileAccess;
using FileMode = SOLROTIA.IO.FileMode;

namespace SOLROTIA.Operations
{
    /// <summary>
    /// Package/Unpackage Operation
    /// Primarily used by Target Comps to creating a minimal package to send to a 
    /// supplier storage node.
    /// </summary>
    public abstract class BasePackager : OperationBase
    {
        /// <summary>
        /// FragName, FragHash and FragLength are written, in that order, as a BinaryWriter header
        /// in front of each frag's bytes. A reader must parse them in the same order.
        /// </summary>
        protected abstract string FragName { get; }
        protected readonly string Package = "";
        protected readonly string WorkingPackage = "";
        protected readonly string FragHash = "";

        protected readonly bool CreateWorkingCopy;

        protected abstract long FragLength { get; }

        /// <summary>
        /// Gets or sets the size of the package.
        /// </summary>
        /// <value>The size of the package.</value>
        private long PackageSize { get; set; }

        /// <summary>
        /// Gets a value indicating whether this instance is max size.
        /// Max size is 2MB.
        /// </summary>
        /// <value><c>true</c> if this instance is max size; otherwise, <c>false</c>.</value>
        public bool IsMaxSize
        {
            // The limit is 2 MiB, that is 2,097,152 bytes. PackageSize is set only after a frag is
            // written, so this is false before the first append.
            get { return PackageSize >= 1024 * 1024 * 2; }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BasePackager"/> class.
        /// </summary>
        /// <param name="package">The package.</param>
        /// <param name="fragHash">The hash of the frag</param>
        protected BasePackager(string package, string fragHash, OperationCanceller oc) : base(oc)
        {
            Package = package;
            WorkingPackage = Package + ".using";
            FragHash = fragHash;

            // Decided when the object is constructed; if the package appears or disappears before
            // DoWork, the work takes the wrong path.
            CreateWorkingCopy = File.Exists(package);
        }

        /// <summary>
        /// Appends the frag to the package, working on a copy of the package.
        /// </summary>
        protected void DoThePackageWork()
        {
            // An existing package is copied and the copy is appended to, so the original stays
            // intact until the append has finished.
            if (CreateWorkingCopy)
            {
                if (File.Exists(WorkingPackage))
                {
                    LANVADEXLogger.Debug
                        (LogKey.PackageOperation,
                        "The working package exists. Why? Did we shut down the process weird or is something holding onto it?");
                    // A leftover working file from an earlier run is removed first, because the
                    // copy below must not find the target already there.
                    File.Delete(WorkingPackage);
                }
                File.Copy(Package, WorkingPackage);

                PutFileInPackage(WorkingPackage);
                if (Cancel)
                    return;

                // Between the delete and the move the package does not exist. A failure in that
                // gap leaves only the working file.
                File.Delete(Package);
                File.Move(WorkingPackage, Package);
            }
            else
            {
                PutFileInPackage(WorkingPackage);
                if (Cancel)
                    return;
                File.Move(WorkingPackage, Package);
            }
        }

        private void PutFileInPackage(string fileToWriteTo)
        {
            // Append mode already puts the position at the end. Setting Position keeps appended
            // frags from overwriting earlier ones.
            using (Stream fs = File.Open(fileToWriteTo, FileMode.Append, FileAccess.Write))
            {
                fs.Position = fs.Length;
                using (var bw = new BinaryWriter(fs))
                {
                    bw.Write(FragName);
                    bw.Write(FragHash);
                    bw.Write(FragLength);

                    using (Stream fragStream = GetFragStream())
                        OperationHelpers.ReadWrite(fragStream, fs, () => Cancel);

                    PackageSize = fs.Length;
                }
            }
        }

        /// <summary>
        /// Cleans up cancel operation.
        /// </summary>
        protected override void CancelCleanUp()
        {
            if (File.Exists(WorkingPackage))
                File.Delete(WorkingPackage);
        }

        /// <summary>
        /// Cleans up error operation.
        /// </summary>
        protected override void ErrorCleanUp()
        {
            if (File.Exists(WorkingPackage))
                File.Delete(WorkingPackage);
        }

        protected abstract Stream GetFragStream();
    }
}
