/*
 * Read-only view of a file or folder for backup selection: its name, location, date and size, plus
 * four inclusion flags.
 */
using System;

namespace SolmeRen.BackupSelector
{
	public interface IFileSystemInfo
	{
		string Name { get; }
		string Drive { get; }
        string DriveVSN { get; }
		string FullPath { get; }
		DateTime ModifiedDate { get; }
		double Size { get; }

		bool IsIncluded { get; }
		bool IsEligible { get; }
		bool IsAffected { get; }
		bool IsAncestorIncluded { get; }
	}
}
