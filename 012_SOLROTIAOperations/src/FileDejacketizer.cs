using System.IO;
using SOLROTIA.Common.Threading;
using SOLROTIA.IO;
using SOLROTIA.Operations.BaseOperations;
using File = SOLROTIA.IO.File;
using FileMode = SOLROTIA.IO.FileMode;

namespace SOLROTIA.Operations
{
    public class FileDejacketizer : OperationBase
    {
        private readonly string ContentsFile = "";
        private readonly string JacketFile = "";

        /// <summary>
        /// Gets or sets the header data.
        /// </summary>
        /// <value>The header data.</value>
        public JacketHeader HeaderData { get; private set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="FileDejacketizer"/> class.
        /// </summary>
        /// <param name="contentsFile">The contents file.</param>
        /// <param name="jacketFile">The jacket file.</param>
        /// <param name="oc">The OC.</param>
        public FileDejacketizer(string contentsFile, string jacketFile, OperationCanceller oc) : base(oc)
        {
            ContentsFile = contentsFile;
            JacketFile = jacketFile;
        }

        /// <summary>
        /// Does the operation work.
        /// </summary>
        protected override void DoOperationWork()
        {
            // The BinaryReader is never used; disposing it also closes inputStream.
            using (var inputStream = File.Open(JacketFile, FileMode.OpenExisting))
            using (BinaryReader reader = new BinaryReader(inputStream))
            using (var outputStream = File.Open(ContentsFile, FileMode.Create))
            {
                HeaderData = BaseJacketizer.RemoveJacket(inputStream, outputStream);
            }
        }

        /// <summary>
        /// Successes the clean up.
        /// </summary>
        protected override void SuccessCleanUp()
        {
            // The jacket is deleted only after a success. It stays in place on cancel or error so
            // the step can be run again.
            File.Delete(JacketFile);
        }

        /// <summary>
        /// Cancels the clean up.
        /// </summary>
        protected override void CancelCleanUp()
        {
            if (File.Exists(ContentsFile))
                File.Delete(ContentsFile);
        }

        /// <summary>
        /// Errors the clean up.
        /// </summary>
        protected override void ErrorCleanUp()
        {
            if (File.Exists(ContentsFile))
                File.Delete(ContentsFile);
        }
    }
}
