/*
 * Holds one stored fragment's record: its description, the repository number and offset it lives
 * at, its hash, its size, its row ID and the drive it was read from. One constructor builds a
 * record for newly fragged data and the other fills one from a database row. Equality and hashing
 * use only the fragment's content and location, and ordering uses only its description.
 */
using System.Data;
using System;
using SOLROTIA.Shared.FragData;
namespace SOLROTIA.Database.FragWarehouse
{
    public class DictionaryDTO : IComparable<DictionaryDTO>
    {
        /// <summary>
        /// Metadata describing this fragment
        /// </summary>
        public FragDescription Description
        {
            get;
            set;
        }
        /// <summary>
        /// The repository this fragment will be stored in
        /// </summary>
        public int RepositoryName
        {
            get;
            set;
        }
        /// <summary>
        /// The offset within the repository where this fragment will be stored
        /// </summary>
        public int RepositoryOffset
        {
            get;
            set;
        }
        /// <summary>
        /// The fragment hash
        /// </summary>
        public Guid FragHash
        {
            get;
            set;
        }
        /// <summary>
        /// Size in bytes of this fragment's data
        /// </summary>
        public int SizeBytes
        {
            get;
            set;
        }
        /// <summary>
        /// The ID of this row.
        /// </summary>
        public int ID
        {
            get;
            set;
        }
        /// <summary>
        /// The drive hosting this DictionaryDTO
        /// </summary>
        public string DriveCaption
        {
            get;
            set;
        }
        /// <summary>
        /// Used when fragging new files, to create a new frag
        /// </summary>
        public DictionaryDTO(FragDescription desc, Guid fragHash, int length, int repositoryName, int repositoryOffset)
        {
            this.Description = desc;
            this.FragHash = fragHash;
            this.SizeBytes = length;
            RepositoryName = repositoryName;
            RepositoryOffset = repositoryOffset;
        }
        public DictionaryDTO(DataRow row, string driveLetter)
        {
            // Both GUID columns are parsed from their string form, so a value that is not a GUID
            // throws FormatException; Convert.ToInt32 likewise throws on a column that cannot be
            // converted.
            Description = new FragDescription(new Guid(row["SourceFileGUID"].ToString()), Convert.ToInt32(row["ChunkID"]), Convert.ToInt32(row["FragID"]));
            SizeBytes = Convert.ToInt32(row["Length"]);
            RepositoryName = Convert.ToInt32(row["RepositoryName"]);
            RepositoryOffset = Convert.ToInt32(row["RepositoryOffset"]);
            FragHash = new Guid(row["Hash"].ToString());
            ID = Convert.ToInt32(row["ID"]);
            DriveCaption = driveLetter;
        }
        public override bool Equals(object obj)
        {
            DictionaryDTO other = (obj as DictionaryDTO);
            // The cast to object makes this a reference null test; using the overloaded == here
            // would call Equals again and recurse.
            if ((object)other == null)
                return false;
            // ID and DriveCaption are left out, so the same fragment read from two drives or rows
            // compares equal.
            return this.Description == other.Description && this.SizeBytes == other.SizeBytes && this.RepositoryName == other.RepositoryName && this.RepositoryOffset == other.RepositoryOffset && this.FragHash == other.FragHash;
        }
        public override int GetHashCode()
        {
            // Adds up a subset of the fields Equals compares (SizeBytes is omitted), so records
            // that are equal get equal hashes.
            return ((object)Description).GetHashCode() + RepositoryName.GetHashCode() + RepositoryOffset.GetHashCode() + FragHash.GetHashCode();
        }
        public static bool operator ==(DictionaryDTO a, DictionaryDTO b)
        {
            // Also returns true when both are null.
            if (object.ReferenceEquals(a, b))
                return true;
            if ((object)a == null || (object)b == null)
                return false;
            return a.Equals(b);
        }
        public static bool operator !=(DictionaryDTO a, DictionaryDTO b)
        {
            return (a == b) == false;
        }
        public int CompareTo(DictionaryDTO other)
        {
            // Orders by Description alone, so two records can compare as 0 yet be unequal under
            // Equals; a null other throws NullReferenceException.
            return Description.CompareTo(other.Description);
        }
        public override string ToString()
        {
            return string.Format("{0}Size:{1} RepositoryName:{2} RepositoryOffset: {3} FragHash: {4}", Description, SizeBytes, RepositoryName, RepositoryOffset, FragHash);
        }
    }
}
