/*
 * Turns the last Win32 error into an exception: known codes map to specific exception types, 0 and
 * 1235 return without throwing, and any other code becomes an IOException carrying the code. The
 * error is read when Handle runs, so it must be called straight after the failing Win32 call.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace SOLROTIA.IO
{
	static class FileSystemError
	{
		internal static void Handle ()
		{
			int errorValue = Marshal.GetLastWin32Error ();
		    switch (errorValue)
		    {
		        case 1:
                    throw new InvalidOperationException();
                case 2:
                    throw new System.IO.FileNotFoundException();
                case 3:
                    throw new System.IO.DirectoryNotFoundException();
                case 5:
                    throw new System.UnauthorizedAccessException();
                case 23:
                    throw new CyclicRedundancyCheckException();
                case 32:
                    throw new SharingViolationException();
                case 183: // ERROR_ALREADY_EXISTS
                    throw new Exception ("Already exists");
                case 112:
			        throw new DiskFullException();
			    case 123:
			        throw new System.IO.IOException("Invalid Name", errorValue);
			    case 1224:
			        throw new System.AccessViolationException();
			    case 1235:
			        break; // 1235 User cancelled operation.
			    case 1392:
			        throw new FileCorruptException();
			    default:
			        throw new System.IO.IOException(String.Format("Unknown SOLROTIA.IO Error - {0}  Lookup in winerror.h", errorValue), errorValue);
			    case 0:
			        break;
		    }
		}

		internal static void Handle (SafeFileHandle handle)
		{
			// A valid handle returns without reading the last error, so a code left by an earlier
			// call is not thrown.
			if (handle.IsInvalid) {
				Handle ();
			}
		}
	}
}
