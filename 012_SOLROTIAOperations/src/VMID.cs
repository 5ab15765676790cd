/*
 * Gives a pair of integers value equality, so two instances holding the same pair compare equal
 * through Equals, == and != and share a hash code.
 */
using System;

namespace SOLROTIA.Operations
{
    public class VMID
    {
        public int s; // source count
        public int e; // erasure count

        public VMID(int sourceCount, int erasureCount)
        {
            s = sourceCount;
            e = erasureCount;
        }

        public override bool Equals(object obj)
        {
            VMID that = obj as VMID;
            // A null argument, or an object of an unrelated type, makes the cast yield null and
            // the result false.
            if (that == null) { return false; }
            return this.s == that.s && this.e == that.e;
        }

        public override int GetHashCode()
        {
            // Adding the two values means swapped pairs such as (1,2) and (2,1) share a hash;
            // Equals still tells them apart.
            return s.GetHashCode() + e.GetHashCode();
        }

        public static bool operator ==(VMID a, VMID b)
        {
            // This check also makes two nulls equal.
            if (System.Object.ReferenceEquals(a, b)) { return true; }
            // The casts to object keep these null tests from calling this operator again.
            if (((object)a == null) || ((object)b == null)) { return false; }
            return a.s == b.s && a.e == b.e;
        }

        public static bool operator !=(VMID a, VMID b)
        {
            return !(a == b);
        }
    }
}
