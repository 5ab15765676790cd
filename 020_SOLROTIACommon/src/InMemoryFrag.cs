using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SOLROTIA.Common
{
    /// <summary>
    /// One frag of a chunk, read into memory for a restore.
    /// </summary>
    public class InMemoryFrag
    {
        public InMemoryFrag(byte[] data, int fragID)
        {
            Data = data;
            FragID = fragID;
        }

        public byte[] Data { get; private set; }

        public int FragID { get; private set; }

        public static bool ExistInList(List<InMemoryFrag> frags, int fragID)
        {
            return frags.Any(frag => frag.FragID == fragID);
        }
    }

    /// <summary>
    /// The frags of a chunk in memory, handed out sourceCount at a time, each set in frag order,
    /// until every combination has been tried.
    /// </summary>
    public class InMemoryFrags
    {
        private readonly InMemoryFrag[] _frags;
        private Combination _next;

        public InMemoryFrags(List<InMemoryFrag> frags, int sourceCount)
        {
            if (frags.Count < sourceCount)
            {
                throw new InvalidDataException(string.Format("{0} frags are too few to rebuild from {1}.", frags.Count, sourceCount));
            }
            _frags = frags.OrderBy(frag => frag.FragID).ToArray();
            _next = new Combination(_frags.Length, sourceCount);
        }

        public int FragLength
        {
            get { return _frags[0].Data.Length; }
        }

        public bool MoreCombinations
        {
            get { return _next != null; }
        }

        public List<byte[]> GetNextCombination(out int[] neededFrags)
        {
            InMemoryFrag[] chosen = _next.ApplyTo(_frags);
            _next = _next.Successor();
            neededFrags = chosen.Select(frag => frag.FragID).ToArray();
            return chosen.Select(frag => frag.Data).ToList();
        }
    }

    /// <summary>
    /// A choice of k of n items, in lexicographic order of their indices: Successor gives the
    /// next choice, and null after the last.
    /// </summary>
    public class Combination
    {
        private readonly int _n;
        private readonly int[] _indices;

        public Combination(int n, int k)
            : this(n, Enumerable.Range(0, k).ToArray())
        {
        }

        private Combination(int n, int[] indices)
        {
            _n = n;
            _indices = indices;
        }

        public T[] ApplyTo<T>(T[] items)
        {
            return _indices.Select(i => items[i]).ToArray();
        }

        public Combination Successor()
        {
            int k = _indices.Length;
            int[] next = (int[])_indices.Clone();
            int i = k - 1;
            while (i >= 0 && next[i] == _n - k + i)
            {
                i--;
            }
            if (i < 0)
            {
                return null;
            }
            next[i]++;
            for (int j = i + 1; j < k; j++)
            {
                next[j] = next[j - 1] + 1;
            }
            return new Combination(_n, next);
        }
    }

    /// <summary>
    /// Compares paths by their file names alone, so one frag found on several drives counts once.
    /// </summary>
    public class FileNameComparer : IEqualityComparer<string>
    {
        public bool Equals(string x, string y)
        {
            return string.Equals(Path.GetFileName(x), Path.GetFileName(y), StringComparison.OrdinalIgnoreCase);
        }

        public int GetHashCode(string path)
        {
            return Path.GetFileName(path).ToUpperInvariant().GetHashCode();
        }
    }
}
