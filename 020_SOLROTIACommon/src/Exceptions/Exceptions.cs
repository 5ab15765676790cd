using System;

namespace SOLROTIA.Common.Exceptions
{
    public class DriveNotReadyException : Exception
    {
        public DriveNotReadyException()
            : base("The drive is not ready.")
        {
        }
    }

    public class NoUsableDrivesException : Exception
    {
        public NoUsableDrivesException()
            : base("No drive of this machine is usable.")
        {
        }
    }

    public class InvalidJacketHeaderException : Exception
    {
        public InvalidJacketHeaderException(string detail)
            : base(string.Format("Invalid jacket header: {0}", detail))
        {
        }
    }

    public class UnknownOpResultException : Exception
    {
        public UnknownOpResultException()
            : base("The operation ended with an unknown result.")
        {
        }
    }

    public class InvalidConnectStringException : Exception
    {
        public InvalidConnectStringException(string connectString)
            : base(string.Format("Invalid database connect string: {0}", connectString))
        {
        }
    }

    public class DatabaseConnectionAlreadyEstablishedException : Exception
    {
        public DatabaseConnectionAlreadyEstablishedException()
            : base("The database connection is already open.")
        {
        }
    }

    public class DatabaseConnectionNotEstablishedException : Exception
    {
        public DatabaseConnectionNotEstablishedException()
            : base("The database connection is not open.")
        {
        }
    }

    public class DatabaseTransactionAlreadyEstablishedException : Exception
    {
        public DatabaseTransactionAlreadyEstablishedException()
            : base("A database transaction is already open.")
        {
        }
    }

    public class DatabaseTransactionNotEstablishedException : Exception
    {
        public DatabaseTransactionNotEstablishedException()
            : base("No database transaction is open.")
        {
        }
    }

    public class NullOrEmptySourceNameException : Exception
    {
        public NullOrEmptySourceNameException()
            : base("The source name is null or empty.")
        {
        }
    }

    public class NullOrEmptyDriveLetterException : Exception
    {
        public NullOrEmptyDriveLetterException()
            : base("The drive letter is null or empty.")
        {
        }
    }

    public class NullStorageNameException : Exception
    {
        public NullStorageNameException()
            : base("The storage name is null.")
        {
        }
    }

    public class InvalidRecordIdException : Exception
    {
        public InvalidRecordIdException()
            : base("Invalid record id.")
        {
        }
    }

    public class InvalidDriveLetterException : Exception
    {
        public InvalidDriveLetterException()
            : base("Invalid drive letter.")
        {
        }
    }

    public class InvalidStorageMachineIDException : Exception
    {
        public InvalidStorageMachineIDException(int id)
            : base(string.Format("Invalid storage machine id: {0}", id))
        {
        }
    }

    public class PackageDoesNotExistException : Exception
    {
        public PackageDoesNotExistException()
            : base("The package does not exist.")
        {
        }
    }

    public class InvalidMachineNameException : Exception
    {
        public InvalidMachineNameException()
            : base("Invalid machine name.")
        {
        }
    }

    public class InvalidStorageDatabaseDriveException : Exception
    {
        public InvalidStorageDatabaseDriveException()
            : base("Invalid storage database drive.")
        {
        }
    }

    public class InvalidStorageDatabaseNameException : Exception
    {
        public InvalidStorageDatabaseNameException()
            : base("Invalid storage database name.")
        {
        }
    }
}
