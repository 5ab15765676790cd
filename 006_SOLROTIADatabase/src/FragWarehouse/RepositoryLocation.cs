/*
 * Pairs a repository number with a byte offset inside it, as returned by
 * GetFreeRepositoryLocations.
 */
using System;

namespace SOLROTIA.Database.FragWarehouse
{
    public class RepositoryLocation : IComparable<RepositoryLocation>
    {
        public int Name { get; set; }
        public int Offset { get; set; }

        public RepositoryLocation(int store, int offset)
        {
            this.Name = store;
            this.Offset = offset;
        }

        /// <summary>
        /// Orders by Name first and Offset second, so (1, 500) sorts before (2, 0), and (2, 0)
        /// sorts before (2, 40).
        /// </summary>
        public int CompareTo(RepositoryLocation other)
        {
            if (this.Name == other.Name)
            {
                return this.Offset.CompareTo(other.Offset);
            }
            else
            {
                return this.Name.CompareTo(other.Name);
            }
        }

    }
}
