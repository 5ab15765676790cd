/*
 * Derives file and directory paths for one stored file, named by its StorageName GUID, on a
 * working drive. Subclasses set the drive-less directory strings through protected setters. Each
 * time a public property is read, it concatenates WorkingDrive with one of those strings, so the
 * drive and the directories can be set in any order. File names follow
 * {guid}.{chunk}.{frag}.Jacket, where fragment 0 marks a base chunk. The protected helpers build
 * or search those names in any directory that ends with a separator.
 */
using System;
using System.Collections.Generic;
using System.IO;
using SOLROTIA.IO;

namespace SOLROTIA.FileSystem
{
    public class WorkingFileHelper
    {
        public WorkingFileHelper(Guid fileStorageName)
        {
            this.StorageName = fileStorageName;
        }

        public EncryptionType EncryptionType
        {
            get { return propEncryptionType; }
            set
            {
                propEncryptionType = value;
            }
        }

        /// <summary>
        /// Stays AES until a caller sets another type.
        /// </summary>
        private EncryptionType propEncryptionType = EncryptionType.AES;

        private string propWorkingDrive = "";

        /// <summary>
        /// Keeps only a drive prefix: E becomes E:, and E:\work becomes E:. An empty string throws.
        /// Before any set, the drive is empty and paths start with the drive-less part.
        /// </summary>
        public string WorkingDrive
        {
            get { return propWorkingDrive; }
            set
            {
                if (value.Length == 0)
                {
                    throw new ArgumentOutOfRangeException("The working drive letter must have length greater than 0");
                }
                else if (value.Length == 1)
                {
                    propWorkingDrive = value + ":";
                }
                else
                {
                    propWorkingDrive = value.Substring(0, 2);
                }
            }
        }

        public readonly Guid StorageName;

        /// <summary>
        /// Getters are private, so subclasses can set these values but only this class reads them;
        /// an unset value formats as empty, which leaves just the drive.
        /// </summary>
        protected string LocalProcessingDirNoDrive
        {
            private get;
            set;
        }

        protected string RemoteProcessingDirNoDrive
        {
            private get;
            set;
        }

        protected string OutgoingDirNoDrive
        {
            private get;
            set;
        }

        protected string IncomingDirNoDrive
        {
            private get;
            set;
        }

        protected string StorageDirNoDrive
        {
            private get;
            set;
        }

        public string LocalProcessingDir
        {
            get
            {
                return string.Format("{0}{1}", WorkingDrive, LocalProcessingDirNoDrive);
            }
        }

        public string RemoteProcessingDir
        {
            get
            {
                return string.Format("{0}{1}", WorkingDrive, RemoteProcessingDirNoDrive);
            }
        }

        public virtual string OutgoingDir
        {
            get
            {
                return string.Format("{0}{1}", WorkingDrive, OutgoingDirNoDrive);
            }
        }

        public virtual string IncomingDir
        {
            get
            {
                return string.Format("{0}{1}", WorkingDrive, IncomingDirNoDrive);
            }
        }

        public virtual string StorageDir
        {
            get
            {
                return string.Format("{0}{1}", WorkingDrive, StorageDirNoDrive);
            }
        }

        public virtual string ContentsFullName
        {
            get
            {
                return string.Format("{0}{1}{2}", LocalProcessingDir, StorageName, ".Contents");
            }
        }


        public virtual string ProcessingFullName
        {
            get
            {
                return string.Format("{0}{1}.0.0{2}", LocalProcessingDir, StorageName, ".Jacket");
            }
        }

        public virtual List<string> GetChunkNames(int splitCount)
        {
            return GetChunkNames(LocalProcessingDir, splitCount);
        }

        public virtual List<string> GetFragNames(int splitCount, int sourceCount, int erasureCount)
        {
            return GetFragNames(LocalProcessingDir, splitCount, sourceCount, erasureCount);
        }

        public virtual List<string> SearchForFragsWithChunkID(int chunkID)
        {
            return SearchForFragsWithChunkID(chunkID, LocalProcessingDir);
        }

        public virtual List<string> SearchForBaseChunks()
        {
            return SearchForBaseChunks(LocalProcessingDir);
        }
        protected List<string> SearchForBaseChunks(string directory)
        {
            // The pattern {guid}.*.0.Jacket selects fragment 0 of every chunk of this file.
            return new List<string>(SOLROTIA.IO.Directory.GetFiles(directory, string.Format("{0}.*.0{1}", StorageName, ".Jacket")));
        }

        protected List<string> SearchForFragsWithChunkID(int chunkID, string dir)
        {
            // The pattern {guid}.{chunkID}.*.Jacket, e.g. {guid}.3.*.Jacket, selects every
            // fragment of chunk 3.
            return new List<string>(SOLROTIA.IO.Directory.GetFiles(dir, string.Format("{0}.{1}.*{2}", StorageName, chunkID, ".Jacket")));
        }

        /// <summary>
        /// One fragment-0 name for each chunk from 0 to splitCount-1, the same names that
        /// SearchForBaseChunks finds.
        /// </summary>
        protected List<string> GetChunkNames(string directory, int splitCount)
        {
            List<string> names = new List<string>();
            for (int i = 0; i < splitCount; i++)
            {
                names.Add(string.Format("{0}{1}.{2}.0{3}", directory, this.StorageName, i.ToString(), ".Jacket"));
            }
            return names;
        }
        
        /// <summary>
        /// Names come in chunk-major order, with sourceCount + erasureCount fragments per chunk.
        /// splitCount 2, sourceCount 3 and erasureCount 1 give 8 names, {guid}.0.0 to {guid}.0.3
        /// then {guid}.1.0 to {guid}.1.3, each ending in .Jacket.
        /// </summary>
        protected List<string> GetFragNames(string dir, int splitCount, int sourceCount, int erasureCount)
        {
            List<string> names = new List<string>();
            for (int chunkID = 0; chunkID < splitCount; chunkID++)
            {
                for (int frag = 0; frag < sourceCount + erasureCount; frag++)
                {
                    names.Add(string.Format("{0}{1}.{2}.{3}{4}", dir, this.StorageName, chunkID.ToString(), frag.ToString(), ".Jacket"));
                }
            }
            return names;
        }    
    }
}
