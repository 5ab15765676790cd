/*
 * Defines the exception types that FileSystemError.Handle throws for specific Win32 error codes,
 * each an IOException subclass with a fixed message that the string constructors put before the
 * caller's text. Because they derive from IOException, catch (IOException) blocks such as those in
 * the Directory size walks also catch them, while ExecuteWithRetry in File picks out
 * SharingViolationException to retry. IOToDoException stands apart and derives from Exception
 * directly.
 */
using System;
using System.Runtime.Serialization;

namespace SOLROTIA.IO
{
	public class CyclicRedundancyCheckException : System.IO.IOException
	{
		/// <summary>
		/// Each type has the four usual constructors; the protected one taking SerializationInfo
		/// lets the exception be rebuilt when it is deserialized.
		/// </summary>
		public CyclicRedundancyCheckException ()
			: base ("CRC Error")
		{
		}
		
		public CyclicRedundancyCheckException (string msg)
			: base ("CRC Error - " + msg)
		{
		}
		
		protected CyclicRedundancyCheckException (SerializationInfo info, StreamingContext context)
			: base (info, context)
		{
		}
		
		/// <summary>
		/// Unlike the string constructor, this one passes message on without the CRC Error prefix.
		/// </summary>
		public CyclicRedundancyCheckException (string message, Exception innerException)
			: base (message, innerException)
		{
		}
	}

	public class SharingViolationException : System.IO.IOException
	{
		public SharingViolationException()
			: base("Sharing violation")
		{}

		/// <summary>
		/// ExecuteWithRetry uses this constructor after its last attempt, so its text reads Sharing
		/// violation - Unable to do file ...
		/// </summary>
		public SharingViolationException(string msg)
			: base("Sharing violation - " + msg)
		{}		

		protected SharingViolationException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{}		
		
		/// <summary>
		/// The message is passed on without the prefix.
		/// </summary>
		public SharingViolationException(string message, Exception innerException)
			: base(message, innerException)
		{}		
	}

	// 021 Device not ready
	public class DeviceNotReadyException : System.IO.IOException
	{
		public DeviceNotReadyException ()
			: base ("Device not ready")
		{
		}
		
		/// <summary>
		/// No dash is inserted here, so the caller's text follows the fixed message after a single
		/// space.
		/// </summary>
		public DeviceNotReadyException (string msg)
			: base ("Device not ready " + msg)
		{
		}
		
		protected DeviceNotReadyException (SerializationInfo info, StreamingContext context)
			: base (info, context)
		{
		}
		
		/// <summary>
		/// Unlike the CRC and sharing types, this constructor keeps the prefix when an inner
		/// exception is given.
		/// </summary>
		public DeviceNotReadyException (string message, Exception innerException)
			: base ("Device not ready " + message, innerException)
		{
		}
	}
	
	// 031 Device attached to the system is not functioning
	public class DeviceIOException : System.IO.IOException
	{
		public DeviceIOException ()
			: base ("I/O device error")
		{
		}
		
		public DeviceIOException (string msg)
			: base ("I/O device error " + msg)
		{
		}
		
		protected DeviceIOException (SerializationInfo info, StreamingContext context)
			: base (info, context)
		{
		}
		
		public DeviceIOException (string message, Exception innerException)
			: base ("I/O device error " + message, innerException)
		{
		}
	}

	// 112 There is not enough space on the disk.
	public class DiskFullException : System.IO.IOException
	{
		public DiskFullException ()
			: base ("Disk Full")
		{
		}
		
		public DiskFullException (string message)
			: base ("Disk Full - " + message)
		{
		}
		
		protected DiskFullException (SerializationInfo info, StreamingContext context)
			: base (info, context)
		{
		}
		
		public DiskFullException (string message, Exception innerException)
			: base ("Disk Full - " + message, innerException)
		{
		}
	}

	// 1392 The file or directory is corrupted and unreadable.
	public class FileCorruptException : System.IO.IOException
	{
		public FileCorruptException ()
			: base ("File Corrupt")
		{
		}
		
		public FileCorruptException (string message)
			: base ("File Corrupt - " + message)
		{
		}
		
		protected FileCorruptException (SerializationInfo info, StreamingContext context)
			: base (info, context)
		{
		}
		
		public FileCorruptException (string message, Exception exception)
			: base ("File Corrupt - " + message, exception)
		{
		}
	}

	public class UnsupportedFileSystemException : System.IO.IOException
	{
		public UnsupportedFileSystemException ()
			: base ("Unsupported File System")
		{
		}
		
		public UnsupportedFileSystemException (string message)
			: base ("Unsupported File System " + message)
		{
		}
		
		protected UnsupportedFileSystemException (SerializationInfo info, StreamingContext context)
			: base (info, context)
		{
		}
		
		public UnsupportedFileSystemException (string message, Exception exception)
			: base ("Unsupported File System " + message, exception)
		{
		}
	}

	/// <summary>
	/// Not an IOException, so the catch (IOException) blocks in this library do not catch it.
	/// </summary>
	public class IOToDoException : Exception
	{
		public IOToDoException ()
			: base ()
		{
		}

		public IOToDoException (string msg)
			: base (msg)
		{
		}
	}
}
