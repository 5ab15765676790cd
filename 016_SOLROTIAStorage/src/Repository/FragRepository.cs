/*
 * Stores frags in a repository file made of records, each with a FragDescription, an Int32 content
 * length and that many content bytes, as Delete, GetAllDTOs and Find parse it. Put appends
 * records, and Delete copies the surviving records into a ".temp" file that then replaces the
 * original. Exists and Get seek to known record offsets, while Find and GetAllDTOs scan from the
 * start and report int offsets that those callers can store. GetRepositoryPath and
 * GetRepositoryIDFromPath map between a FragRepositoryID and its "<name>.rep" path.
 * FragRepositoryID pairs a DictionaryID with an integer name and compares by value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using SOLROTIA.Config;
using SOLROTIA.Common.Threading;
using SOLROTIA.Logging;
using SOLROTIA.Database.FragWarehouse;
using SOLROTIA.Common.Computer;
using SOLROTIA.Shared.FragData;
using SOLROTIA.Shared.Exceptions;

using SOLROTIA.IO;
using File = SOLROTIA.IO.File;
using Directory = SOLROTIA.IO.Directory;
using Path = SOLROTIA.IO.Path;
using FileMode = SOLROTIA.IO.FileMode;
using Convert = System.Convert;

namespace SOLROTIA.Storage.Repository
{
    public class FragRepository
    {
        public const int MaxFragRepositoryLength = 10 * 1024 * 1024; //10 megs

        public readonly FragRepositoryID ID;
        public readonly string RepositoryPath;

        public int SizeOnDisk
        {
            get
            {
                // Passes the cluster size of the drive holding the repository's dictionary, and
                // narrows the result to int.
                return (int)File.GetSizeOnDisk(RepositoryPath, ID.DictionaryID.Drive.ClusterSize);
            }
        }

        public int Length
        {
            get
            {
                return(int)File.GetLength(RepositoryPath);
            }
        }

        private static int _fragRepositoryHeaderLength = 0;

        public static int FragRepositoryHeaderLength
        {
            get
            {
                // Zero means not yet computed. The value is built from a sample description with a
                // new GUID, 1 and 2. The 4 added bytes are the Int32 length that follows each
                // description in a record.
                if (_fragRepositoryHeaderLength == 0)
                {
                    _fragRepositoryHeaderLength = new FragDescription(Guid.NewGuid(), 1, 2).GetObjectBytes().Length + 4;
                }

                return _fragRepositoryHeaderLength; 
            }
        }
        public FragRepository(FragRepositoryID id)
        {
            ID = id;
            // The path is derived from the ID, so both fields describe the same file.
            RepositoryPath = GetRepositoryPath(ID);
        }

        public FragRepository(string path)
        {
            // The ID is parsed out of the path, so the path must follow the layout
            // GetRepositoryIDFromPath expects.
            ID = GetRepositoryIDFromPath(path);
            RepositoryPath = path;
        }

        public void Put(List<Frag> frags)
        {
            LANVADEXLogger.Debug(LogKey.FragStorage, "Appending frags to repository.");
            
            // Creates the parent directory on first use so that opening for append can create the
            // file.
            if (!Directory.Exists(Path.GetDirectoryName(RepositoryPath)))
            { Directory.CreateDirectory(Path.GetDirectoryName(RepositoryPath)); }

            // Append mode adds the new records after any existing ones, so earlier offsets stay
            // valid.
            using (FileStream fs = File.Open(RepositoryPath, FileMode.Append))
            {
                using (BinaryWriter writer = new BinaryWriter(fs))
                {
                    
                    foreach (Frag frag in frags)
                    {
                        frag.WriteData(writer);
                    }
                }
            }
        }

        /// <summary>
        /// Returns how many records were removed, and rewrites the file even when none match.
        /// Example: the request is [A, B] and the file holds A, C, B, D. A is dropped, leaving [B]
        /// to find. C is copied. B is dropped, which empties the list, and D is then copied in
        /// bulk. The method returns 2.
        /// </summary>
        public int Delete(IEnumerable<FragDescription> fragsToRemove)
        { 
            if (!File.Exists(RepositoryPath)) return 0;

            int deletedCount = 0;
            // A working copy of the request. Each match removes one entry, so a description
            // requested twice needs two matching records.
            List<FragDescription> frags = fragsToRemove.ToList();
            
            LANVADEXLogger.Debug(LogKey.FragStorage, "Deleting frags from repository.");

            FragDescription desc = new FragDescription();
            int frameLen = 0;
            // Record contents pass through this fixed buffer, so each frame length must fit within
            // its 525,568 bytes.
            byte[] fragcontents = new byte[525568];
            
            string tempRepo = GetTempRepositoryPath(ID);

            using (FileStream currentStream = File.Open(RepositoryPath, FileMode.Open))
            {
                using (BinaryReader reader = new BinaryReader(currentStream))
                {
                    using (FileStream newRepoStream = File.Open(tempRepo, FileMode.CreateNew))
                    {
                        using (BinaryWriter writer = new BinaryWriter(newRepoStream))
                        {    
                            while (currentStream.Position < currentStream.Length)
                            {
                                desc.Initialize(reader);
                                // Matches by FragDescription equality, and the one desc instance
                                // is refilled for every record.
                                if (!frags.Contains(desc))
                                {
                                    // A kept record is copied as description, then length, then
                                    // exactly frameLen content bytes.
                                    desc.WriteData(writer);
                                    frameLen = reader.ReadInt32();
                                    writer.Write(frameLen);
                                    currentStream.Read(fragcontents, 0, frameLen);
                                    newRepoStream.Write(fragcontents, 0, frameLen);
                                }
                                else
                                {
                                    deletedCount++;
                                    frags.Remove(desc);
                                    frameLen = reader.ReadInt32();
                                    // A deleted record's content is skipped by seeking past it.
                                    currentStream.Seek(frameLen, SeekOrigin.Current);
                                }

                                // Once every requested description has been found, the rest of the
                                // file is copied as raw bytes without parsing records.
                                if (frags.Count == 0)
                                {
                                    while (currentStream.Position < currentStream.Length)
                                    {
                                        int readLen = currentStream.Read(fragcontents, 0, frameLen);
                                        newRepoStream.Write(fragcontents, 0, readLen);
                                    }
                                }
                              
                            }
                        }
                    }
                }
            }

            // The original is deleted before the temp file takes its name.
            File.Delete(RepositoryPath);
            File.Move(tempRepo, RepositoryPath);

            return deletedCount;
        }

        /// <summary>
        /// Check to see if all fragdescriptions in dictionary exist in the repository.
        /// </summary>
        /// <param name="offsetsAndDescriptions">Repository offsets as keys and FragDescription as values</param>
        /// <returns></returns>
        public bool Exists(SortedDictionary<int, FragDescription> offsetsAndDescriptions)
        {
            // Each key is a record start offset and is visited in ascending order. A dictionary
            // with no entries returns true whenever the file exists.
            if (!File.Exists(RepositoryPath)) return false;

            LANVADEXLogger.Debug(LogKey.FragStorage, "Check fast frag exists.");

            FragDescription desc = new FragDescription();

            using (FileStream currentStream = File.Open(GetRepositoryPath(ID), FileMode.Open))
            {
                using (BinaryReader reader = new BinaryReader(currentStream))
                {
                    foreach (var item in offsetsAndDescriptions)
                    {
                        currentStream.Seek(item.Key, SeekOrigin.Begin);
                        // Parse failures at an offset count as "not present" rather than errors.
                        try
                        {
                            desc.Initialize(reader);
                        }
                        catch (InvalidFragDescriptionException)
                        {
                            return false;
                        }
                        catch (EndOfStreamException)
                        {
                            return false;
                        }
                        catch(ArgumentException)
                        {
                            return false;
                        }
                        // The description found at the offset must equal the expected one, or the
                        // whole check fails.
                        if (item.Value != desc)
                        {
                            return false;
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// This is an iterator, so the existence check and file open run only when enumeration
        /// starts. The file stays open until the caller finishes or disposes the enumerator.
        /// </summary>
        public IEnumerable<Frag> GetAll()
        {
            if (!File.Exists(RepositoryPath)) yield break;

            LANVADEXLogger.Debug(LogKey.FragStorage, "Get all frags from repository");
            using (FileStream currentStream = File.Open(GetRepositoryPath(ID), FileMode.Open))
            {
                using (BinaryReader reader = new BinaryReader(currentStream))
                {

                    while (currentStream.Position < currentStream.Length)
                    {
                        Frag f = new Frag();
                        // Corrupt or truncated data becomes an InvalidFragRepositoryException
                        // carrying this repository's ID.
                        try { f.Initialize(reader); }
                        catch (InvalidFragDataException) { throw new InvalidFragRepositoryException(ID); }
                        catch (EndOfStreamException) { throw new InvalidFragRepositoryException(ID); }

                        yield return f;
                    }
                }
            }
        }

        /// <summary>
        /// Deferred like GetAll. A whole Frag is read at each offset in ascending key order, and it
        /// is yielded only if its description matches. Mismatches are skipped silently, while
        /// unparseable data throws.
        /// </summary>
        public IEnumerable<Frag> Get(SortedDictionary<int, FragDescription> offsetsAndDescriptions) 
        {
            if (!File.Exists(RepositoryPath)) yield break;

            using (FileStream currentStream = File.Open(RepositoryPath, FileMode.Open))
            {
                using (BinaryReader reader = new BinaryReader(currentStream))
                {
                    foreach(var item in offsetsAndDescriptions)
                    {
                        Frag f = new Frag();
                        currentStream.Seek(item.Key, SeekOrigin.Begin);
                        try { f.Initialize(reader); }
                        catch (InvalidFragDataException) { throw new InvalidFragRepositoryException(ID); }
                        catch (EndOfStreamException) { throw new InvalidFragRepositoryException(ID); }

                        if (item.Value == f.Description)
                        {
                            yield return f;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Scans every record and builds one DTO per record from its description, content hash,
        /// content length, repository name and start offset. A missing file gives an empty list.
        /// </summary>
        public List<DictionaryDTO> GetAllDTOs()
        {
            if (!File.Exists(RepositoryPath)) return new List<DictionaryDTO>();

            int offset = -1;
            var list = new List<DictionaryDTO>();
            Guid fragHash;
            byte[] fragContents = new byte[525568];
            int frameLen = 0;
            
            // Get the frag data 
            using (FileStream currentStream = File.Open(RepositoryPath, FileMode.Open))
            {
                using (BinaryReader reader = new BinaryReader(currentStream))
                {
                    FragDescription desc;
                    while (currentStream.Position < currentStream.Length)
                    {
                        desc = new FragDescription();
                        // The start offset is taken before parsing. The next record starts after
                        // the description bytes, 4 length bytes and frameLen content bytes.
                        offset = (int)currentStream.Position;
                        try
                        {
                            desc.Initialize(reader);
                        }
                        catch (InvalidFragDescriptionException)
                        {
                            throw new InvalidFragRepositoryException(ID);
                        }
                        frameLen = reader.ReadInt32();
                        try
                        {
                            // A negative length or one past the buffer makes Read throw
                            // ArgumentException, which is reported as a corrupt repository.
                            currentStream.Read(fragContents, 0, frameLen);
                        }
                        catch (ArgumentException)
                        {
                            throw new InvalidFragRepositoryException(ID);
                        }

                        // Only the first frameLen bytes are hashed, so leftovers from a longer
                        // earlier record are ignored.
                        fragHash = FragHasher.MD5ToGuid(fragContents, frameLen);
                        list.Add(new DictionaryDTO(desc, fragHash, frameLen, ID.Name, offset));
                    }
                }
            }
            return list;
        }
        
        /// <summary>
        /// Linear scan that returns the start offset of the first record whose description matches.
        /// It returns -1 if no record matches or the file is missing.
        /// </summary>
        public int Find(FragDescription description)
        {
            if (!File.Exists(RepositoryPath)) return -1;
            LANVADEXLogger.Debug(LogKey.FragStorage, "Finding Frag");

            FragDescription desc = new FragDescription();
            int offset = -1;

            using (FileStream currentStream = File.Open(GetRepositoryPath(ID), FileMode.Open))
            {
                using (BinaryReader reader = new BinaryReader(currentStream))
                {
                    while (currentStream.Position < currentStream.Length)
                    {
                        offset = (int)currentStream.Position;
                        desc.Initialize(reader);
                        if (description == desc)
                        {
                            return offset;
                        }

                        // Reset after each miss so that a scan ending without a match returns -1.
                        offset = -1;
                        // Skips the content by its Int32 length to reach the next record.
                        currentStream.Seek(reader.ReadInt32(), SeekOrigin.Current);
                    }
                }
            }

            return offset;
        }

        public static string GetRepositoryPath(FragRepositoryID id)
        {
            if (id == null ) throw new ArgumentNullException("Repository ID cannot be null in GetRepositoryPath");

            // The drive's backup directory is chosen by working machine, then source machine. For
            // example, name 7 becomes "7.rep" in that directory.
            string path = id.DictionaryID.Drive.BackupRemoteStorageDir(id.DictionaryID.WorkingMachine, id.DictionaryID.SourceMachine);
            return Path.Combine(path, id.Name + ".rep");
        }

        private static string GetTempRepositoryPath(FragRepositoryID id)
        {
            if (id == null) throw new ArgumentNullException("Repository ID cannot be null in GetTempRepositoryPath");
            // For example, "7.rep" becomes "7.rep.temp" beside it.
            return GetRepositoryPath(id) + ".temp";
        }

        public static FragRepositoryID GetRepositoryIDFromPath(string repositoryPath)
        {
            if (repositoryPath == null || repositoryPath == "") throw new ArgumentNullException("repositoryPath cannot be null or empty in in GetRepositoryIDFromPath");
            
            // The directory is split on backslashes. The last segment must be the source machine
            // GUID, and index 2, the second folder below the root segment, must be the working
            // machine GUID. The file name without extension must be an integer, or the Guid and
            // Convert calls throw FormatException.
            string[] sections = Path.GetDirectoryName(repositoryPath).Split(new char[]{'\\'});
            string storeName = Path.GetFileNameWithoutExtension(repositoryPath);
            
            // The DictionaryID arguments follow the order drive, source, working, the same order
            // DictionaryIDList uses.
            return new FragRepositoryID(
                new DictionaryID(
                    new LifeboatDrive(Path.GetPathRoot(repositoryPath)),
                    new Guid(sections[sections.Length -1]),
                    new Guid(sections[2])
                ),
                Convert.ToInt32(storeName)
            );
        }
    }

    public class FragRepositoryID
    {
        /// <summary>
        /// Both fields have public setters. Changing them on an instance held in a hashed
        /// collection leaves it under its old hash.
        /// </summary>
        private DictionaryID _indexID;
        private int _storeName;

        public DictionaryID DictionaryID {
            get { return _indexID; }
            set { _indexID = value; }
        }
        public int Name {
            get{ return _storeName;}
            set { _storeName = value;}
        }

        public FragRepositoryID(DictionaryID indexID, int storeName)
        {
            DictionaryID = indexID;

            // Only negative names are rejected; zero is accepted.
            if (storeName < 0)
            {
                throw new ArgumentOutOfRangeException("Repository Name must be > 0");
            }
            
            Name = storeName;
        }

        public override bool Equals(Object obj)
        {
            FragRepositoryID item = obj as FragRepositoryID;
            
            if (item == null)
            {
                return false;
            }

            // DictionaryID is compared with its own == operator.
            return Name == item.Name && DictionaryID == item.DictionaryID;
        }

        public override int GetHashCode()
        {
            return Name.GetHashCode() + DictionaryID.GetHashCode();
        }

        /// <summary>
        /// Casting to object in the null check stops this operator from calling itself recursively.
        /// </summary>
        public static bool operator == (FragRepositoryID a, FragRepositoryID b)
        {
            // If both are null, or both are same instance, return true.
            if (System.Object.ReferenceEquals(a, b))
            {
                return true;
            }

            // If one is null, but not both, return false.
            if (((object)a == null) || ((object)b == null))
            {
                return false;
            }

            return a.Name == b.Name && a.DictionaryID == b.DictionaryID;
        }

        public static bool operator != (FragRepositoryID a, FragRepositoryID b)
        {
            return !(a == b);
        }
    }
}
