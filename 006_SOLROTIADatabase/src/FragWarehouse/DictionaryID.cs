/*
 * A dictionary key built from a drive and two machine Guids, with value equality. Equals, == and
 * GetHashCode all use the drive's Caption rather than the drive object, so keys wrapping different
 * drive objects with the same caption count as equal.
 */
using System;
using SOLROTIA.Common.Computer;

namespace SOLROTIA.Database.FragWarehouse
{
    public class DictionaryID
    {
        public LifeboatDrive Drive { get; set; }
        public Guid SourceMachine { get; set; }
        public Guid WorkingMachine { get; set; }

        public DictionaryID(LifeboatDrive drive, Guid name, Guid workingMachine)
        {
            // Drive must be non-null before equality, hashing or ToString are used, since each
            // reads Drive.Caption directly.
            this.Drive = drive;
            this.SourceMachine = name;
            this.WorkingMachine = workingMachine;
        }

        public override string ToString()
        {
            // WorkingMachine is left out here, so keys that are not equal can print the same text.
            return string.Format("Drive: {0}, Name: {1}", this.Drive.Caption, this.SourceMachine.ToString());
        }

        public override bool Equals(object obj)
        {
            DictionaryID comp = obj as DictionaryID;

            // Any null or non-DictionaryID argument gives false.
            if (comp == null) return false;

            return
                (this.Drive.Caption == comp.Drive.Caption) &&
                this.SourceMachine == comp.SourceMachine &&
                this.WorkingMachine == comp.WorkingMachine;
        }

        public override int GetHashCode()
        {
            // Hashes the same three values that Equals compares, so equal keys always hash alike.
            return
                this.Drive.Caption.GetHashCode() +
                this.SourceMachine.GetHashCode() +
                this.WorkingMachine.GetHashCode();
        }

        public static bool operator ==(DictionaryID a, DictionaryID b)
        {
            // If both are null, being the same instance, return true.
            if (System.Object.ReferenceEquals(a, b))
            {
                return true;
            }

            // If one is null but not both, return false
            if (((object)a == null) || ((object)b == null))
            {
                return false;
            }

            // Repeats the field comparison from Equals rather than calling it.
            return
                (a.Drive.Caption == b.Drive.Caption) &&
                a.SourceMachine == b.SourceMachine &&
                a.WorkingMachine == b.WorkingMachine;
        }

        public static bool operator !=(DictionaryID a, DictionaryID b)
        {
            return !(a == b);
        }
    }
}
