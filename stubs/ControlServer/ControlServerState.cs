// Stand-in for the control server: what it knows of accounts and machines, kept in the state
// file (DataContract XML) so registrations outlive a restart.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using SOLROTIA.ControlServer.BackupService;
using SOLROTIA.ControlServer.MaintenanceService;
using SOLROTIA.ControlServer.MessagingService;
using SOLROTIA.ControlServer.ProfileService;
using SOLROTIA.ControlServer.RestoreService;
using ServerSourceFile2 = SOLROTIA.ControlServer.BackupService.ServerSourceFile2;

namespace SOLROTIA.Stubs.ControlServer
{
    [DataContract]
    public class Account
    {
        [DataMember] public string Password { get; set; }
        [DataMember] public DateTime StartDateUTC { get; set; }
        [DataMember] public List<UserMessage> Messages { get; set; }
        [DataMember] public Promotion Promotion { get; set; }
    }

    [DataContract]
    public class Machine
    {
        [DataMember] public Guid StorageName { get; set; }
        [DataMember] public string Password { get; set; }
        [DataMember] public string UserName { get; set; }
        [DataMember] public string FriendlyName { get; set; }
        [DataMember] public bool NoteBook { get; set; }
        [DataMember] public byte[][] CryptoData { get; set; }
        [DataMember] public DateTime? LastHeartbeatUTC { get; set; }
        [DataMember] public bool AllowStorage { get; set; }
        [DataMember] public bool IsSipOk { get; set; }
        [DataMember] public bool IsPaused { get; set; }
        [DataMember] public StorageState StorageState { get; set; }
        [DataMember] public int PartnerID { get; set; }
        [DataMember] public MachineData5 Profile { get; set; }
        [DataMember] public List<DriveData2> Drives { get; set; }
        [DataMember] public List<Guid> StorageMachines { get; set; }
        [DataMember] public List<Guid> SourceMachines { get; set; }
        [DataMember] public List<ServerSourceFile2> SourceFiles { get; set; }
        [DataMember] public BackupStatusData2 BackupStatus { get; set; }
        [DataMember] public FileDecayStatusData FileDecayStatus { get; set; }
        [DataMember] public RestoreSummaryData3 RestoreSummary { get; set; }
        [DataMember] public byte[] RestoreDB { get; set; }
        [DataMember] public Dictionary<string, int> StatsReceived { get; set; }
        /// <summary>The storage machines its RSV stats uploads say were reconciled, summed.</summary>
        [DataMember] public int RSVMachinesReconciled { get; set; }
        [DataMember] public int UploadSpeed { get; set; }
        [DataMember] public int DownloadSpeed { get; set; }
    }

    [DataContract]
    public class ControlServerState
    {
        [DataMember] public Dictionary<string, Account> Accounts { get; set; }
        [DataMember] public Dictionary<Guid, Machine> Machines { get; set; }
        [DataMember] public List<ServerRestoreRequest2> RestoreRequests { get; set; }

        private string path;

        public static ControlServerState Load(string path)
        {
            ControlServerState state = null;
            if (File.Exists(path))
            {
                using (var stream = File.OpenRead(path))
                {
                    state = (ControlServerState)new DataContractSerializer(typeof(ControlServerState)).ReadObject(stream);
                }
            }
            state = state ?? new ControlServerState();
            state.Accounts = state.Accounts ?? new Dictionary<string, Account>();
            state.Machines = state.Machines ?? new Dictionary<Guid, Machine>();
            state.RestoreRequests = state.RestoreRequests ?? new List<ServerRestoreRequest2>();
            state.path = path;
            return state;
        }

        public void Save()
        {
            if (path == null)
            {
                return;
            }
            // The services' hosts share this state and call in at the same time.
            lock (this)
            {
                string temp = path + ".tmp";
                using (var stream = File.Create(temp))
                {
                    new DataContractSerializer(typeof(ControlServerState)).WriteObject(stream, this);
                }
                File.Copy(temp, path, true);
                File.Delete(temp);
            }
        }
    }
}
