using System;
using System.Collections.Generic;
using SOLROTIA.Common.Threading;
using SOLROTIA.Database.Frags.List;

namespace SOLROTIA.Database.Frags
{
    /// <summary>
    /// Looks up a storage machine by its Guid name and inserts it if no row is found.
    /// </summary>
    public class StorageMachineUpdater
    {
        public bool IsNew
        {
            get
            {
                // MachineID stays -1 until AddOrSelect has run, so reading IsNew before that
                // throws.
                if (this.MachineID == -1)
                {
                    throw new InvalidOperationException("Cannot acccess the IsNew Property until you try and add the storagemachine.");
                }
                else
                {
                    return this._isNew;
                }
            }
        }
        
        private bool _isNew = false;
        private Guid Machine {get;set;}
        private int MachineID =-1;
        OperationCanceller _canceller;
        public StorageMachineUpdater(Guid machine, OperationCanceller canceller)
        {
            this.Machine = machine;
            this._canceller = canceller;
        }

        /// <summary>
        /// Adds the machine if is does not exist and returns the ID of the existing or newly added machine.
        /// </summary>
        /// <returns></returns>
        public int AddOrSelect()
        {
            // -1 from the lookup means the machine is not yet stored.
            this.MachineID = StorageMachineList.SelectMachineIDByStorageName(this.Machine,this._canceller,false);

            if (this.MachineID == -1)
            {
                this._isNew = true;

                using (var db = FragsDatabase.OpenForWrite(_canceller))
                {
                    // The lookup and the insert run on separate connections.
                    this.MachineID = StorageMachineUpdater.AddStorageMachine(this.Machine, db);
                }
            }

            return MachineID;
        }

        /// <summary>
        /// Executes insert into the storage machines table and returns the new ID.
        /// </summary>
        /// <param name="db"></param>
        public static int AddStorageMachine(Guid machineStorageName, FragsDatabase db)
        {
            string sql = "INSERT INTO StorageMachines (StorageName, Created) VALUES ('"+machineStorageName.ToString()+"',datetime('now','localtime'))";
            // Returns whatever ExecuteInsert yields; AddOrSelect stores it as the machine ID.
            return db.ExecuteInsert(sql);
        }

        /// <summary>
        /// Updates records in the storage machines that determines if the machine is online, missing verifications are incremented. Otherwise, 
        /// reset the counter to 0.
        /// </summary>
        /// <param name="onlineList"></param>
        public static void UpdateOnlineCheck(IEnumerable<Guid> onlineList,  OperationCanceller canceller)
        {
            // The same list feeds both statements, so every stored machine is either incremented
            // or reset in one run.
            string inClause = QueryBuilder.GetCommaSeparatedStringList(onlineList);

            //we not not account for what is happening in real time, because that risks the chance that we will not
            //be counting machines as missing. Instead we will make sure we are not counting time but only machines
            //that were online by the time this runs.
            string incrementMissingVerification = string.Format("Update StorageMachines SET VerificationsMissed = VerificationsMissed + 1 WHERE StorageName NOT IN ({0})", inClause);
            string resetMissingVerification = string.Format("Update StorageMachines SET VerificationsMissed = 0 WHERE StorageName IN ({0})", inClause);

            using (var db = FragsDatabase.OpenForWrite(canceller))
            {
                // The two WHERE clauses cover disjoint sets of machines, so each row is changed by
                // at most one of the statements.
                db.ExecuteNonQuery(incrementMissingVerification);
                db.ExecuteNonQuery(resetMissingVerification);
            }
        }
    }
}
