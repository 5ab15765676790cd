/*
 * Wraps the singleton RestoreEngine for binding. The constructor subscribes to five engine events,
 * and each handler copies engine counters into properties that raise change notifications, then
 * re-raises the result as this class's own events. Commands set State around synchronous engine
 * calls, or queue engine work on the thread pool. Progress events update the percentage every
 * time, but refresh the counts and milestone messages at most once every ten seconds. Three GUID
 * keys identify the 25/50/75% milestone messages in ClientMessageBroker so they can be added once
 * and removed later. Completion comes from the rebuild-complete event and is handled only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using static SolmeRen.Panels.RestorePanel;
using SOLROTIA.Restore;
using SOLROTIA.Restore.EngineEvents;
using SOLROTIA.Logging;
using SOLROTIA.Common.Threading;
using SolmeRen.Messaging;
using SOLROTIA.Messaging;

namespace SolmeRen.ViewModels
{
	/// <summary>
	/// ViewModel for a restore progress event.
	/// </summary>
	public class RestoreViewModel : NotifyPropertyChangedBase
	{
		#region Fields

		/// <summary>
		/// Minimum gap of ten seconds between full refreshes in Engine_OnProgressed.
		/// </summary>
		private readonly TimeSpan MinProgressCheck = new TimeSpan(0, 0, 10);
		/// <summary>
		/// Starts at construction time, so the first throttled refresh from a progress event comes
		/// no sooner than ten seconds after the view model is created.
		/// </summary>
		private DateTime LastProgressCheckUtc = DateTime.UtcNow;

		private RestoreState state;
		private double percentComplete;
		private int restoredFileCount;
		private int unRestoredFileCount;
		private int totalFileCount;
		private string sourcePCName;
		private string destinationPCName;
		private string statusMessage;
		/// <summary>
		/// The three milestone keys are fresh GUIDs, set in the constructor and again after
		/// StartRestore succeeds; they are the ids of the broker messages.
		/// </summary>
		private string statusMessage25Key;
		private string statusMessage50Key;
		private string statusMessage75Key;
		/// <summary>
		/// Starts empty rather than null.
		/// </summary>
		private string currentFilePath = String.Empty;

		/// <summary>
		/// Event for errors
		/// </summary>
		public event EventHandler<ClientAppEventArgs<string>> Error;

		/// <summary>
		/// Event for insufficient space.
		/// </summary>
		public event EventHandler<ClientAppEventArgs<string>> InsufficientSpace;

		/// <summary>
		/// Event for init.
		/// </summary>
		public event EventHandler<DatabaseInitEventArgs> InitComplete;

		/// <summary>
		/// Event for restore complete.
		/// </summary>
		public event EventHandler<ClientAppEventArgs<long>> RestoreComplete;

		/// <summary>
		/// Event for state changes.
		/// </summary>
		public event EventHandler<ClientAppEventArgs<RestoreState>> StateChanged;

		#endregion Fields

		#region Construct

		/// <summary>
		/// Init a new restore view model.
		/// </summary>
		public RestoreViewModel ()
		{
			// All later state changes arrive through these handlers on the shared engine instance.
			RestoreEngine.Instance.OnError += Engine_OnError;
			RestoreEngine.Instance.OnNeedMoreSpace += Engine_OnNeedMoreSpace;
			RestoreEngine.Instance.OnInitComplete += Engine_OnInitComplete;
			RestoreEngine.Instance.OnProgressed += Engine_OnProgressed;
			RestoreEngine.Instance.OnRebuildComplete += Engine_OnRebuildComplete;
			statusMessage25Key = Guid.NewGuid().ToString();
			statusMessage50Key = Guid.NewGuid().ToString();
			statusMessage75Key = Guid.NewGuid().ToString();
		}

		#endregion Construct

		#region Methods

		///<summary>
		/// Handler for file stats property changed notification.
		/// This is used to ensure wireup to formatted properties.
		///</summary>
		private void _fileStats_PropertyChanged(object sender,
			System.ComponentModel.PropertyChangedEventArgs e)
		{
			// Re-raises the change with a "Files" suffix, e.g. "Restored" becomes "RestoredFiles".
			OnPropertyChanged(String.Format("{0}Files", e.PropertyName));
		}

		/// <summary>
		/// Get or set the file being restored.
		/// </summary>
		public string CurrentFilePath
		{
			get
			{
				return currentFilePath;
			}
			private set {
				currentFilePath = value;
				OnPropertyChanged("CurrentFileName");
			}
		}

		/// <summary>
		/// Get current restore state
		/// </summary>
		public RestoreState State
		{
			get
			{
				return state;
			}
			private set
			{
				// Stores the value, notifies, then raises StateChanged on every set, even when the
				// value is unchanged.
				state = value;
				OnPropertyChanged("State");

				if (StateChanged != null)
					StateChanged(this, new ClientAppEventArgs<RestoreState>(value));
			}
		}

		/// <summary>
		/// Gets percent complete.
		/// </summary>
		public double PercentComplete
		{
			get
			{
				return percentComplete;
			}
			private set
			{
				// Both names are raised so that bindings to the formatted text refresh as well.
				percentComplete = value;
				OnPropertyChanged("PercentComplete");
				OnPropertyChanged("PercentCompleteFormatted");
			}
		}

		/// <summary>
		/// Formatted percent complete
		/// </summary>
		public string PercentCompleteFormatted
		{
			get
			{
				// PercentComplete is a fraction. For example, 0.996 × 100 formats as "100", but
				// because 0.996 < 1 the next check shows "99"; 0.5 gives "50".
				string ret = (PercentComplete * 100).ToString("##0");

				// keep it at 99% until completely done
				if (ret == "100" && PercentComplete < 1)
					ret = "99";

				return ret;
			}
		}

		/// <summary>
		/// Gets or sets total file count.
		/// </summary>
		public int TotalFileCount
		{
			get
			{
				return totalFileCount;
			}
			private set
			{
				totalFileCount = value;
				OnPropertyChanged("TotalFileCount");
				OnPropertyChanged("TotalFileCountFormatted");
			}
		}

		/// <summary>
		/// Formatted total file count.
		/// </summary>
		public string TotalFileCountFormatted
		{
			get
			{
				// For an int this format shows digits only, with no group separators: 0 gives "0"
				// and 12345 gives "12345".
				return TotalFileCount.ToString("##0.##");
			}
		}

		/// <summary>
		/// Gets or sets restored file count.
		/// </summary>
		public int RestoredFileCount
		{
			get
			{
				return restoredFileCount;
			}
			private set
			{
				restoredFileCount = value;
				OnPropertyChanged("RestoredFileCount");
				OnPropertyChanged("RestoredFileCountFormatted");
			}
		}

		/// <summary>
		/// Formatted restored file count.
		/// </summary>
		public string RestoredFileCountFormatted
		{
			get
			{
				return RestoredFileCount.ToString("##0.##");
			}
		}

		/// <summary>
		/// Gets or sets unrestored file count.
		/// </summary>
		public int UnrestoredFileCount
		{
			get
			{
				return unRestoredFileCount;
			}
			private set
			{
				unRestoredFileCount = value;
				OnPropertyChanged("UnrestoredFileCount");
				OnPropertyChanged("UnrestoredFileCountFormatted");
			}
		}

		/// <summary>
		/// Formatted unrestored file count.
		/// </summary>
		public string UnrestoredFileCountFormatted
		{
			get
			{
				return UnrestoredFileCount.ToString("##0.##");
			}
		}

		/// <summary>
		/// Gets or sets source pc name.
		/// </summary>
		public string SourcePCName
		{
			get
			{
				return sourcePCName;
			}
			private set
			{
				sourcePCName = value;
				OnPropertyChanged("SourcePCName");
			}
		}

		/// <summary>
		/// Gets destination pc name (always this machine).
		/// </summary>
		public string DestinationPCName
		{
			get
			{
				// Reads Environment.MachineName on every get; the getter does not read the
				// destinationPCName field.
				return Environment.MachineName;
			}
			private set
			{
				destinationPCName = value;
				OnPropertyChanged("DestinationPCName");
			}
		}

		public string StatusMessage
		{
			get
			{
				return statusMessage;
			}
			private set
			{
				statusMessage = value;
				OnPropertyChanged("StatusMessage");
			}
		}

		public bool IsRestoreRunning
		{
			get
			{
				// Read live from the engine. No PropertyChanged is raised for it here, so bindings
				// see a new value only when they re-read it.
				return RestoreEngine.Instance.CurrentState == RestoreEngine.State.Running;
			}
		}

		public bool IsInitComplete
		{
			get
			{
				return RestoreEngine.Instance.IsInitializationComplete;
			}
		}

		/// <summary>
		/// Stays null until a handler copies a non-empty location list from the engine into a new
		/// List.
		/// </summary>
		public IEnumerable<string> RestoredToLocations
		{
			get;
			private set;
		}

		public void StartPendingRestore()
		{
			// Runs on the thread pool. Because && short-circuits, GetAndStartRestore is not called
			// while another user's restore is active, and Run is called only if it returns true.
			ThreadPoolWrapper.QueueWithCatch (() =>
							  {
								  // If a restore is pending - start it.
								  if (!RestoreEngine.Instance.RestoringAnotherUser && RestoreEngine.Instance.GetAndStartRestore())
								  {
									  RestoreEngine.Instance.Run();
								  }
							  });
		}

		public void PauseRestore()
		{
			try
			{
				// State moves Pausing then Paused. If Pause throws, State stays Pausing and the
				// error is only logged.
				State = RestoreState.Pausing;

				RestoreEngine.Instance.Pause();

				State = RestoreState.Paused;
			}
			catch(Exception x)
			{
				LANVADEXLogger.Error(LogKey.RestoreStep, "Error pausing restore process: " + x.Message, x);
			}
		}

		public void CreateRestore(RestoreSpec spec)
		{
			// Writes the field directly, so neither PropertyChanged nor StateChanged is raised.
			// Only a Full restore calls CreateRestore with the source ID before Run.
			state = RestoreState.Restoring;

			ThreadPoolWrapper.QueueWithCatch (() =>
			{
				// Create new restore - set state etc.
				if (spec.Type == RestoreType.Full)
				{
					RestoreEngine.Instance.CreateRestore(spec.SourceMachineStorageID);
				}

				// Run the restore.
				RestoreEngine.Instance.Run();
			});
		}

		public void StartRestore()
		{
			try
			{
				// If Run throws, State stays Starting and the milestone keys are not regenerated.
				State = RestoreState.Starting;

				RestoreEngine.Instance.Run();

				State = RestoreState.Restoring;
				statusMessage25Key = Guid.NewGuid().ToString();
				statusMessage50Key = Guid.NewGuid().ToString();
				statusMessage75Key = Guid.NewGuid().ToString();
			}
			catch(Exception x)
			{
				LANVADEXLogger.Error(LogKey.RestoreStep, "Error resuming restore process: " + x.Message, x);
			}
		}

		public void CancelRestore()
		{
			try
			{
				// If Stop throws, State stays Stopping and the milestone messages are not removed.
				State = RestoreState.Stopping;

				RestoreEngine.Instance.Stop();

				State = RestoreState.Cancelled;

				ClientMessageBroker.Instance.RemoveMessage(statusMessage25Key);
				ClientMessageBroker.Instance.RemoveMessage(statusMessage50Key);
				ClientMessageBroker.Instance.RemoveMessage(statusMessage75Key);
			}
			catch(Exception x)
			{
				LANVADEXLogger.Error(LogKey.RestoreStep, "Error stopping restore process: " + x.Message, x);
			}
		}

		void Engine_OnProgressed (object sender, ProgressedEventArgs e)
		{
			// The source name is filled in lazily by the first progress event that finds it empty.
			if (String.IsNullOrEmpty(SourcePCName))
			{
				SourcePCName = RestoreEngine.Instance.SourceMachineName;
			}

			// Not throttled; the percentage updates on every engine event.
			PercentComplete = e.PercentComplete;

			#region Reporting etc

			// keep from slamming the engine - not really needed to
			// report this much.
			if ((LastProgressCheckUtc.Add(MinProgressCheck) <= DateTime.UtcNow))
			{
				LANVADEXLogger.Debug(LogKey.RestoreStep, "Restore progress reported by engine: " + e.PercentComplete);

				LastProgressCheckUtc = DateTime.UtcNow;
				RestoredFileCount = RestoreEngine.Instance.CompletedFiles;
				UnrestoredFileCount = RestoreEngine.Instance.FilesToComplete;
				TotalFileCount = RestoreEngine.Instance.TotalFiles;

				UpdateStatusMessage(e.PercentComplete);
			}

			// Copies only a non-empty list, so an earlier copy stays in place if the engine later
			// reports none.
			if (RestoreEngine.Instance.RestoredToLocations.Any())
			{
				RestoredToLocations = new List<string>(RestoreEngine.Instance.RestoredToLocations);
			}
			#endregion Reporting etc
		}

		void Engine_OnInitComplete(object sender, DatabaseInitEventArgs e)
		{
			// The setter raises StateChanged with Restoring.
			State = RestoreState.Restoring;

			// set current values
			PercentComplete = RestoreEngine.Instance.PercentComplete;
			RestoredFileCount = RestoreEngine.Instance.CompletedFiles;
			UnrestoredFileCount = RestoreEngine.Instance.FilesToComplete;
			TotalFileCount = RestoreEngine.Instance.TotalFiles;

			SourcePCName = RestoreEngine.Instance.SourceMachineName;
			StatusMessage = String.Format ("Restoring {0} files to {1}",
				RestoreEngine.Instance.SourceMachineName, Environment.MachineName);

			if (RestoreEngine.Instance.RestoredToLocations.Any())
			{
				RestoredToLocations = new List<string>(RestoreEngine.Instance.RestoredToLocations);
			}

			// Milestones are checked at once, so a restore resuming at 60% posts the 50% message
			// immediately.
			UpdateStatusMessage(PercentComplete);

			// update ui
			if (InitComplete != null)
			{
				// Passes the engine's event args through unchanged.
				InitComplete(this, e);
			}
		}

		private void Engine_OnRebuildComplete(object sender, RebuildCompleteEventArgs e)
		{
			// Completion is driven by the rebuild event, using the engine's CompletedFiles count.
			OnRestoreComplete(RestoreEngine.Instance.CompletedFiles);
		}

		/// <summary>
		/// Tests the bands against the PercentComplete property: above 0.745 gives 75%, 0.495 up to
		/// but not including 0.749 gives 50%, and 0.245 up to but not including 0.495 gives 25%;
		/// below 0.245 nothing happens. Exactly 0.745 fails the first test and lands in the 50%
		/// band. Each band removes the lower milestones and adds its own only if GetMessage returns
		/// null, so repeated calls add no duplicates.
		/// </summary>
		private void UpdateStatusMessage(double percentComplete)
		{
			if (PercentComplete > 0.745)
			{
				ClientMessageBroker.Instance.RemoveMessage(statusMessage25Key);
				ClientMessageBroker.Instance.RemoveMessage(statusMessage50Key);

				if (ClientMessageBroker.Instance.GetMessage(statusMessage75Key, true) == null)
				{
					ClientMessageBroker.Instance.AddMessage(
						statusMessage75Key,
						MessageType.Inform,
						MessagePriority.High,
						MessageScope.Local,
						"Your restore process is more than 75% complete.");
				}
			}
			else if (PercentComplete >= 0.495 && PercentComplete < 0.749)
			{
				ClientMessageBroker.Instance.RemoveMessage(statusMessage25Key);

				if (ClientMessageBroker.Instance.GetMessage(statusMessage50Key, true) == null)
				{
					ClientMessageBroker.Instance.AddMessage(
						statusMessage50Key,
						MessageType.Inform,
						MessagePriority.High,
						MessageScope.Local,
						"Your restore process is more than 50% complete.");
				}
			}
			else if (PercentComplete >= 0.245 && PercentComplete < 0.495)
			{
				if (ClientMessageBroker.Instance.GetMessage(statusMessage25Key, true) == null)
				{
					ClientMessageBroker.Instance.AddMessage(
						statusMessage25Key,
						MessageType.Inform,
						MessagePriority.High,
						MessageScope.Local,
						"Your restore process is more than 25% complete.");
				}
			}

		}

		private void OnRestoreComplete(long restoredFileCount)
		{
			// Guards against a second completion. State is set to Completed before any other work.
			if (State == RestoreState.Completed)
			{
				return;
			}
			else
			{
				State = RestoreState.Completed;
			}

			// Forces 100% and zero remaining, whatever the engine last reported.
			PercentComplete = 1;
			UnrestoredFileCount = 0;

			RestoredFileCount = RestoreEngine.Instance.CompletedFiles;
			// The report and the copy of the locations are made only when the passed count is
			// positive; RestoredFileCount is read from the engine again.
			if(restoredFileCount > 0)
			{
				// generate a report
				ReportHelper.GenerateReport(RestoreEngine.Instance.RestoredToLocations, RestoreEngine.Instance.RestoreStarted, RestoreEngine.Instance.SourceMachineName, RestoreEngine.Instance.DestinationMachineName);
				RestoredToLocations = new List<string>(RestoreEngine.Instance.RestoredToLocations);
			}

			ClientMessageBroker.Instance.RemoveMessage(statusMessage25Key);
			ClientMessageBroker.Instance.RemoveMessage(statusMessage50Key);
			ClientMessageBroker.Instance.RemoveMessage(statusMessage75Key);
			// Uses the overload without a key, so this message cannot be removed through the
			// milestone keys.
			ClientMessageBroker.Instance.AddMessage(
				MessageType.NotifyUser,
				MessagePriority.Critical,
				MessageScope.Global,
				"The restore process completed at " + DateTime.Now.ToShortDateString () + " " + DateTime.Now.ToShortTimeString());

			// A failed Stop is logged, and RestoreComplete is still raised afterwards.
			try
			{
				// Fully Stop the RestoreEngine
				RestoreEngine.Instance.Stop(true);
			}
			catch(Exception x)
			{
				LANVADEXLogger.Error(LogKey.ClientAppLaunch, "Error stopping restore: " + x.Message, x);
			}

			if (RestoreComplete != null)
			{
				RestoreComplete(this, new ClientAppEventArgs<long>(restoredFileCount));
			}
		}

		void Engine_OnError(object sender, RestoreErrorEventArgs e)
		{
			// Stop the restore.
			try
			{
				// CancelRestore already catches its own errors. Setting Cancelled again afterwards
				// raises StateChanged a second time even when the cancel succeeded.
				CancelRestore();
			}
			catch(Exception x)
			{
				LANVADEXLogger.Error(LogKey.ClientAppLaunch, "Error cancelling restore: " + x.Message, x);
			}

			State = RestoreState.Cancelled;

			// fire event for program to show error
			if (Error != null)
			{
				Error(this, new ClientAppEventArgs<string>(e.MessageForUser));
			}
		}

		/// <summary>
		/// Fires when the restore engine runs out of disk space.
		/// Pauses the restore and tells the user how much space is needed.
		/// </summary>
		void Engine_OnNeedMoreSpace (object sender, NeedMoreSpaceEventArgs e)
		{
			// Pauses first, so the restore stops even when nobody handles InsufficientSpace.
			PauseRestore();

			// raise the event.
			if (InsufficientSpace != null)
			{
				StringBuilder messageBuilder = new StringBuilder();
				messageBuilder.Append(
					"Not enough space on your computer to restore your selected files. Please make some space and click RETRY or click CANCEL to end the process.\n");
				// SpaceNeeded is divided by 1024 twice to give MB; for example, 10,485,760 formats
				// as "10".
				messageBuilder.Append(String.Format("Please free up at least {0:n0}MB of space.", (e.SpaceNeeded / 1024.0 / 1024.0)));

				InsufficientSpace(this, new ClientAppEventArgs<string>(messageBuilder.ToString()));
			}
		}
		#endregion Methods
	}
}
