using System.Collections.Generic;

namespace SOLROTIA.Restore.Status
{
	public class StorageTargetTracker
	{
		private static StorageTargetTracker _instance;
		private List<StorageTarget> _storageTargets = new List<StorageTarget>();
		private object _lock = new object();
		
		public static StorageTargetTracker Instance
		{
			get 
			{
				if (_instance == null)
				{
					_instance = new StorageTargetTracker();
				}
				return _instance;
			}
		}

		/// <summary>
		/// Initializing does exactly what a reset does.
		/// </summary>
		public void Initialize()
		{
			Reset();

		}

		/// <summary>
		/// Always returns null, so callers must cope with having no target.
		/// </summary>
		public StorageTarget GetBestTargetForRequest()
		{
			return null;
		}

		/// <summary>
		/// This method is called when the restore process is first started, or when the targets changed
		/// </summary>
		public void Reset()
		{
		}
	}
}
