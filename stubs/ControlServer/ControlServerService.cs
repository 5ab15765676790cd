// Stand-in for the control server: the operations of its contracts that the engine calls, each
// answered from what the machines told it (ControlServerState). Lists come back empty, never null.
// Operations nothing in the repository calls answer with a fault.
// Accounts are answered as accounts nobody has paid for: a size limit and a free period, both
// above zero, from the settings.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Text;
using SOLROTIA.ControlServer.BackupService;
using SOLROTIA.ControlServer.MaintenanceService;
using SOLROTIA.ControlServer.MessagingService;
using SOLROTIA.ControlServer.ProfileService;
using SOLROTIA.ControlServer.RestoreService;
using SOLROTIA.ControlServer.SpeedTestService;
using SOLROTIA.ControlServer.StatsService;
using SOLROTIA.Logging.ClientLogsService;
using SOLROTIA.Shared;
using IAutoUpdate = SOLROTIA.ControlServer.AutoUpdateService.IAutoUpdate;
using ServerSourceFile2 = SOLROTIA.ControlServer.BackupService.ServerSourceFile2;
using BackupStorageTarget = SOLROTIA.ControlServer.BackupService.StorageTarget2;
using RestoreStorageTarget = SOLROTIA.ControlServer.RestoreService.StorageTarget2;
using MaintenanceSourceFile = SOLROTIA.ControlServer.MaintenanceService.ServerSourceFile2;
using RestoreSourceFile = SOLROTIA.ControlServer.RestoreService.ServerSourceFile2;

namespace SOLROTIA.Stubs.ControlServer
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single,
        IncludeExceptionDetailInFaults = true, UseSynchronizationContext = false)]
    public class ControlServerService : IProfile, IBackup, IMaintenance, IRestore, IStats, IMessaging, IAutoUpdate, IClientLogs, ISpeedTest
    {
        /// <summary>
        /// Source files handed out per page (GetAllSourceFiles, GetStoredFiles2).
        /// </summary>
        private const int PageSize = 1000;

        private readonly Settings settings;
        private readonly ControlServerState state;

        public ControlServerService(Settings settings)
        {
            if (settings.FreeSpaceGB <= 0 || settings.FreeTimeDays <= 0)
            {
                throw new ArgumentException("FreeSpaceGB and FreeTimeDays must be above zero");
            }
            this.settings = settings;
            state = ControlServerState.Load(settings.StateFile);
            foreach (var account in settings.Accounts)
            {
                Account known;
                if (!state.Accounts.TryGetValue(account.Key, out known))
                {
                    state.Accounts[account.Key] = known = new Account();
                }
                known.Password = account.Value;
            }
            state.Save();
        }

        public bool IsKnown(string userName, string password)
        {
            lock (state)
            {
                Guid storageName;
                Machine machine;
                Account account;
                return (Guid.TryParse(userName, out storageName) && state.Machines.TryGetValue(storageName, out machine) && machine.Password == password)
                    || (state.Accounts.TryGetValue(userName, out account) && account.Password == password);
            }
        }

        /// <summary>
        /// The machine whose storage name and password came with the call (HTTP Basic).
        /// </summary>
        private Machine Caller()
        {
            var request = (HttpRequestMessageProperty)OperationContext.Current.IncomingMessageProperties[HttpRequestMessageProperty.Name];
            string authorization = request.Headers[HttpRequestHeader.Authorization] ?? "";
            string[] credentials = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(authorization.IndexOf(' ') + 1))).Split(new[] { ':' }, 2);
            Guid storageName;
            Machine machine;
            if (credentials.Length == 2 && Guid.TryParse(credentials[0], out storageName)
                && state.Machines.TryGetValue(storageName, out machine) && machine.Password == credentials[1])
            {
                return machine;
            }
            throw new FaultException("Not a registered machine");
        }

        private bool IsOnline(Machine machine)
        {
            return machine.LastHeartbeatUTC.HasValue
                && machine.LastHeartbeatUTC.Value.AddMinutes(settings.OnlineMinutes) > DateTime.UtcNow;
        }

        private IEnumerable<Machine> Known(IEnumerable<Guid> storageNames)
        {
            foreach (Guid storageName in storageNames)
            {
                Machine machine;
                if (state.Machines.TryGetValue(storageName, out machine))
                {
                    yield return machine;
                }
            }
        }

        private static Exception NotOffered()
        {
            return new FaultException("The stand-in control server does not offer this operation");
        }

        private static TTarget Copy<TTarget>(object source) where TTarget : new()
        {
            var target = new TTarget();
            foreach (var property in typeof(TTarget).GetProperties().Where(p => p.CanWrite))
            {
                var from = source.GetType().GetProperty(property.Name);
                if (from != null)
                {
                    property.SetValue(target, from.GetValue(source, null), null);
                }
            }
            return target;
        }

        // ---- Profile ----

        public RegisterMachineResult2 RegisterMachine3(string userName, string password, string friendlyName, bool noteBook)
        {
            Account account;
            if (!state.Accounts.TryGetValue(userName, out account))
            {
                return new RegisterMachineResult2 { MachineStatus = RegisterMachineStatus2.AuthenticationFailed, UserStatus = UserStatus2.DoesNotExist };
            }
            if (account.Password != password)
            {
                return new RegisterMachineResult2 { MachineStatus = RegisterMachineStatus2.AuthenticationFailed, UserStatus = UserStatus2.InvalidUserPassword };
            }
            if (state.Machines.Values.Count(m => m.UserName == userName) >= settings.MachineLimit)
            {
                return new RegisterMachineResult2 { MachineStatus = RegisterMachineStatus2.MachineLimitReached, UserStatus = UserStatus2.Exists };
            }
            if (account.StartDateUTC == default(DateTime))
            {
                // The account's free period starts with its first machine.
                account.StartDateUTC = DateTime.UtcNow;
            }
            var machine = new Machine
                {
                    StorageName = Guid.NewGuid(),
                    Password = Convert.ToBase64String(RandomBytes(24)),
                    UserName = userName,
                    FriendlyName = friendlyName,
                    NoteBook = noteBook,
                    // The backup's AES IV and key (BackupOrganizer takes [1] as key, [0] as IV).
                    CryptoData = new[] { RandomBytes(16), RandomBytes(32) },
                    StorageState = StorageState.Active,
                    Drives = new List<DriveData2>(),
                    StorageMachines = new List<Guid>(),
                    SourceMachines = new List<Guid>(),
                    SourceFiles = new List<ServerSourceFile2>(),
                    StatsReceived = new Dictionary<string, int>(),
                };
            state.Machines[machine.StorageName] = machine;
            state.Save();
            return new RegisterMachineResult2
                {
                    ControlServerName = settings.ControlServerName,
                    CryptoData = machine.CryptoData,
                    MachinePassword = machine.Password,
                    MachineStorageName = machine.StorageName,
                    MachineStatus = RegisterMachineStatus2.MachineRegistered,
                    UserStatus = UserStatus2.Exists,
                };
        }

        private static byte[] RandomBytes(int count)
        {
            var bytes = new byte[count];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }
            return bytes;
        }

        public void MachineHeartbeat(bool allowStorage, bool isSipOk, bool isPaused)
        {
            Machine machine = Caller();
            machine.LastHeartbeatUTC = DateTime.UtcNow;
            machine.AllowStorage = allowStorage;
            machine.IsSipOk = isSipOk;
            machine.IsPaused = isPaused;
            state.Save();
        }

        /// <summary>
        /// Active, or Expired once the account's free period (FreeTimeDays) is over.
        /// </summary>
        public AccountStatus2 GetAccountStatus2()
        {
            Account account = state.Accounts[Caller().UserName];
            bool expired = account.StartDateUTC.AddDays(settings.FreeTimeDays) < DateTime.UtcNow;
            return new AccountStatus2
                {
                    FreeSpace = settings.FreeSpaceGB,
                    FreeTime = settings.FreeTimeDays,
                    MachineStatusTypeID = (int)(expired ? MachineStatusType.Expired : MachineStatusType.Active),
                    StartDateUTC = account.StartDateUTC,
                };
        }

        public void UpdateMachine5(MachineData5 md)
        {
            Caller().Profile = md;
            state.Save();
        }

        public UpdateStatus UpdateDrive(DriveData2[] dd)
        {
            Machine machine = Caller();
            bool added = dd.Any(d => !machine.Drives.Any(known => known.VolumeSerialNumber == d.VolumeSerialNumber));
            machine.Drives = dd.ToList();
            state.Save();
            return added ? UpdateStatus.Add : UpdateStatus.Update;
        }

        /// <summary>
        /// The keys of a machine of the caller's account (for restoring it here).
        /// </summary>
        public byte[][] UpdateName(string machineStorageName)
        {
            Machine caller = Caller();
            Machine machine;
            if (state.Machines.TryGetValue(new Guid(machineStorageName), out machine) && machine.UserName == caller.UserName)
            {
                return machine.CryptoData;
            }
            throw new FaultException("Not a machine of this account");
        }

        public void SetPartnerID(int partnerID)
        {
            Caller().PartnerID = partnerID;
            state.Save();
        }

        public RegisterUserResult RegisterUser3(string username, string password, string email, string referrer) { throw NotOffered(); }
        public RegisterMachineResult RegisterMachine2(string userName, string token) { throw NotOffered(); }
        public byte[][] UpdateName2() { throw NotOffered(); }
        public void SetUninstalled() { throw NotOffered(); }
        public bool VerifyCredentials(string uName, string pWord) { throw NotOffered(); }
        public VerifyCredentialsResponse VerifyCredentials2(string uName, string pWord) { throw NotOffered(); }
        public void LogActivity(string username, string email, int machineID, int activityID) { throw NotOffered(); }
        public void InstallEnd(InstallStatus status, InstallMessage[] messages) { throw NotOffered(); }
        public void LogFileDownload(string username, string password, string token, string userAgent) { throw NotOffered(); }
        public void LogFileDownloadFB(string signedRequest, string fbToken, string token, string userAgent) { throw NotOffered(); }
        public UserStatus2 RegisterUser2(string email, string password) { throw NotOffered(); }
        public bool VerifyFBCredentials(string signedRequest, string token) { throw NotOffered(); }

        // ---- Backup ----

        /// <summary>
        /// The other registered machines that are online and take frags.
        /// </summary>
        public BackupStorageTarget[] GetStorageTargets()
        {
            Machine caller = Caller();
            return state.Machines.Values
                .Where(m => m != caller && IsOnline(m) && m.AllowStorage && m.StorageState == StorageState.Active)
                .Select(m => new BackupStorageTarget { MachineGuid = m.StorageName })
                .ToArray();
        }

        public void UpdateSourceFiles3(ServerSourceFile2[] sourceFiles)
        {
            Machine machine = Caller();
            var reported = new HashSet<Guid>(sourceFiles.Select(f => f.StorageName));
            machine.SourceFiles.RemoveAll(f => reported.Contains(f.StorageName));
            machine.SourceFiles.AddRange(sourceFiles);
            state.Save();
        }

        public void UpdateBackupStatus2(BackupStatusData2 backupstatusData, FileDecayStatusData filedecaystatusData)
        {
            Machine machine = Caller();
            machine.BackupStatus = backupstatusData;
            machine.FileDecayStatus = filedecaystatusData;
            state.Save();
        }

        public ErasureCodeCount[] GetErasureCodeCounts() { throw NotOffered(); }

        // ---- Speed test ----

        public bool UploadTestReady() { throw NotOffered(); }

        /// <summary>
        /// Whether an upload came.
        /// </summary>
        public bool UploadTest(byte[] bytes)
        {
            Caller();
            return bytes != null && bytes.Length > 0;
        }

        public byte[] DownloadTest(int requestSize)
        {
            Caller();
            return new byte[requestSize];
        }

        public void UpdateBandwidthSpeed(int uploadSpeed, int downloadSpeed)
        {
            Machine machine = Caller();
            machine.UploadSpeed = uploadSpeed;
            machine.DownloadSpeed = downloadSpeed;
            state.Save();
        }

        // ---- Maintenance ----

        public void SetStorageState2(StorageState storageState)
        {
            Caller().StorageState = storageState;
            state.Save();
        }

        public void DeleteSourceFiles(Guid[] sourceFileList)
        {
            var deleted = new HashSet<Guid>(sourceFileList);
            Caller().SourceFiles.RemoveAll(f => deleted.Contains(f.StorageName));
            state.Save();
        }

        public void AddStorageMachines(Guid[] newStorageMachines)
        {
            Machine machine = Caller();
            machine.StorageMachines = machine.StorageMachines.Union(Known(newStorageMachines).Select(m => m.StorageName)).ToList();
            state.Save();
        }

        public void AddSourceMachines(Guid[] newSourceMachines)
        {
            Machine machine = Caller();
            machine.SourceMachines = machine.SourceMachines.Union(Known(newSourceMachines).Select(m => m.StorageName)).ToList();
            state.Save();
        }

        public Guid[] GetAllCurrentStorageTargetsOnline()
        {
            return Known(Caller().StorageMachines).Where(IsOnline).Select(m => m.StorageName).ToArray();
        }

        /// <summary>
        /// The machines the caller stores on that the server does not list yet.
        /// </summary>
        public Guid[] ReconcileStorageMachines2(Guid[] storageNames)
        {
            Machine machine = Caller();
            return storageNames.Where(g => !machine.StorageMachines.Contains(g)).ToArray();
        }

        /// <summary>
        /// Of the machines whose frags the caller holds: orphaned are those not registered here,
        /// inactive those not heard from for ten days.
        /// </summary>
        public ReconcileSourceMachinesData ReconcileSourceMachines2(Guid[] sourceNames)
        {
            Caller();
            return new ReconcileSourceMachinesData
                {
                    OrphanedMachines = sourceNames.Where(g => !state.Machines.ContainsKey(g)).ToArray(),
                    InactiveMachines = Known(sourceNames)
                        .Where(m => !m.LastHeartbeatUTC.HasValue || m.LastHeartbeatUTC.Value.AddDays(10) < DateTime.UtcNow)
                        .Select(m => m.StorageName).ToArray(),
                };
        }

        /// <summary>
        /// The caller's reported source files from startingPoint on, in storage-name order.
        /// </summary>
        public MaintenanceSourceFile[] GetAllSourceFiles(Guid startingPoint)
        {
            return Page(Caller().SourceFiles, startingPoint).Select(Copy<MaintenanceSourceFile>).ToArray();
        }

        private static IEnumerable<ServerSourceFile2> Page(IEnumerable<ServerSourceFile2> files, Guid startingPoint)
        {
            return files.Where(f => f.StorageName.CompareTo(startingPoint) > 0 || startingPoint == Guid.Empty)
                        .OrderBy(f => f.StorageName).Take(PageSize);
        }

        public FragCleaningInstruction[] GetFragCleaningInstructions()
        {
            return settings.FragCleaning.Select(rule => new FragCleaningInstruction { FileStateID = rule.Key, DaysBeforeDelete = rule.Value }).ToArray();
        }

        /// <summary>
        /// The storage names of the caller's reported source files from startingPoint on.
        /// </summary>
        public Guid[] GetSourceFileGuidList(Guid startingPoint)
        {
            return Page(Caller().SourceFiles, startingPoint).Select(f => f.StorageName).ToArray();
        }

        /// <summary>
        /// The caller's reported source files' sizes in thousands of bytes, summed, as the machine
        /// sums its own (ClientSourceFilesList.GetCheckSum).
        /// </summary>
        public long GetSourceFilesCheckSum()
        {
            return (long)Caller().SourceFiles.Sum(f => f.SizeBytes * .001);
        }

        // ---- Restore ----

        /// <summary>
        /// The machines of the caller's account.
        /// </summary>
        public RestoreCandidate[] GetRestoreCandidates2()
        {
            Machine caller = Caller();
            return state.Machines.Values.Where(m => m.UserName == caller.UserName)
                .Select(m => new RestoreCandidate { StorageName = m.StorageName.ToString(), MachineName = m.FriendlyName })
                .ToArray();
        }

        public ServerRestoreRequest2 CreateFullRestoreRequest(Guid SourceMachineStorageName)
        {
            Machine caller = Caller();
            Machine source = Known(new[] { SourceMachineStorageName }).FirstOrDefault(m => m.UserName == caller.UserName);
            if (source == null)
            {
                throw new FaultException("Not a machine of this account");
            }
            var request = new ServerRestoreRequest2
                {
                    RestoreRequestID = state.RestoreRequests.Count + 1,
                    RestoreRequestStateID = 1,
                    RestoreType = 'F',
                    SourceMachineName = source.StorageName,
                    SourceMachineFriendlyName = source.FriendlyName,
                    DestinationMachineName = caller.StorageName,
                    DestinationMachineFriendlyName = caller.FriendlyName,
                };
            state.RestoreRequests.Add(request);
            state.Save();
            return request;
        }

        /// <summary>
        /// The caller's latest restore request, or null when it has none.
        /// </summary>
        public ServerRestoreRequest2 GetRestoreRequest2()
        {
            Machine caller = Caller();
            return state.RestoreRequests.LastOrDefault(r => r.DestinationMachineName == caller.StorageName);
        }

        public void UpdateRestoreRequest(int restoreRequestID, int restoreRequestStateID)
        {
            Machine caller = Caller();
            var request = state.RestoreRequests.First(r => r.RestoreRequestID == restoreRequestID && r.DestinationMachineName == caller.StorageName);
            request.RestoreRequestStateID = restoreRequestStateID;
            state.Save();
        }

        private Machine SourceOfAccount(string machineStorageName)
        {
            Machine caller = Caller();
            Machine source = Known(new[] { new Guid(machineStorageName) }).FirstOrDefault(m => m.UserName == caller.UserName);
            if (source == null)
            {
                throw new FaultException("Not a machine of this account");
            }
            return source;
        }

        /// <summary>
        /// The machines that store frags of the machine named.
        /// </summary>
        public RestoreStorageTarget[] GetAllStorageTargets2(string machineStorageName)
        {
            return Known(SourceOfAccount(machineStorageName).StorageMachines)
                .Select(m => new RestoreStorageTarget { StorageName = m.StorageName.ToString() }).ToArray();
        }

        public RestoreStorageTarget[] GetOnlineStorageTargets2(string machineStorageName)
        {
            return Known(SourceOfAccount(machineStorageName).StorageMachines).Where(IsOnline)
                .Select(m => new RestoreStorageTarget { StorageName = m.StorageName.ToString() }).ToArray();
        }

        public RestoreSourceFile[] GetStoredFiles2(Guid sourceMachineStorageName, int restoreRequestID, Guid startingPoint)
        {
            return Page(SourceOfAccount(sourceMachineStorageName.ToString()).SourceFiles, startingPoint)
                .Select(Copy<RestoreSourceFile>).ToArray();
        }

        public void RestoreHeartbeat3(Guid sourceMachine, RestoreSummaryData3 summary, int restoreRequestID)
        {
            Machine caller = Caller();
            caller.LastHeartbeatUTC = DateTime.UtcNow;
            caller.RestoreSummary = summary;
            state.Save();
        }

        public void SubmitRestoreDB(byte[] restoreDB, int restoreRequestID)
        {
            Caller().RestoreDB = restoreDB;
            state.Save();
        }

        // ---- Statistics ----

        public void UploadStats(StatTypes statType, byte[][] stats)
        {
            Machine machine = Caller();
            int count;
            machine.StatsReceived.TryGetValue(statType.ToString(), out count);
            machine.StatsReceived[statType.ToString()] = count + stats.Length;
            if (statType == StatTypes.RSV)
            {
                foreach (byte[] bytes in stats)
                {
                    var rsv = new SOLROTIA.Shared.Stats.RSVStatsDTO();
                    rsv.Initialize(bytes);
                    machine.RSVMachinesReconciled += rsv.MachinesReconciled;
                }
            }
            state.Save();
        }

        // ---- Messaging ----

        /// <summary>
        /// The account's messages that have not expired (written into the state file by hand).
        /// </summary>
        public UserMessage[] GetUserMessages()
        {
            var messages = state.Accounts[Caller().UserName].Messages ?? new List<UserMessage>();
            return messages.Where(m => !m.Expires.HasValue || m.Expires.Value > DateTime.Now).ToArray();
        }

        public Promotion GetPromotion()
        {
            return state.Accounts[Caller().UserName].Promotion;
        }

        // ---- Updates ----

        public byte[] GetUpdaterFile2()
        {
            Caller();
            string file = Path.Combine(settings.UpdatesFolder, "Updater.exe");
            return File.Exists(file) ? File.ReadAllBytes(file) : new byte[0];
        }

        /// <summary>
        /// The tray app's updater when its version (TrayAppUpdater.version) is newer than the
        /// caller's.
        /// </summary>
        public byte[] GetTrayAppUpdaterFile2(string currentVersion)
        {
            Caller();
            string file = Path.Combine(settings.UpdatesFolder, "TrayAppUpdater.exe");
            string version = Path.Combine(settings.UpdatesFolder, "TrayAppUpdater.version");
            if (File.Exists(file) && File.Exists(version) && new Version(File.ReadAllText(version).Trim()) > new Version(currentVersion))
            {
                return File.ReadAllBytes(file);
            }
            return new byte[0];
        }

        // ---- Client logs ----

        public void LogInfo(LogInfo[] infoEntries) { WriteLogs("Info", infoEntries); }
        public void LogWarn(LogWarn[] warnEntries) { WriteLogs("Warn", warnEntries); }
        public void LogError(LogError[] errorEntries) { WriteLogs("Error", errorEntries); }
        public void LogFatal(LogFatal[] fatalEntries) { WriteLogs("Fatal", fatalEntries); }
        public bool LogAll() { throw NotOffered(); }

        public int GetLogLevel()
        {
            Caller();
            return settings.LogLevel;
        }

        /// <summary>
        /// Appends the entries to the caller's file in the uploaded-logs folder.
        /// </summary>
        private void WriteLogs(string level, IEnumerable<LogInfo> entries)
        {
            Machine machine = Caller();
            Directory.CreateDirectory(settings.UploadedLogsFolder);
            File.AppendAllLines(Path.Combine(settings.UploadedLogsFolder, machine.StorageName + ".log"),
                entries.Select(e => string.Join("\t", e.Date.ToString("o"), level, e.Key, e.ExtraData)));
        }
    }
}
