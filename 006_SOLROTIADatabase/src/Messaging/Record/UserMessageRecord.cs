/*
 * One row of the user-message table, filled by the mapper in UserMessagesList. The nullable dates
 * are null when the stored column is null.
 */
using System;
using SOLROTIA.Database.Messaging.Schema;

namespace SOLROTIA.Database.Messaging.Record
{
    public class UserMessageRecord
    {
        public Int64 Id { get; set; }
        public string Key { get; set; }
        public int TypeId { get; set; }
        public int PriorityId { get; set; }
        public int ScopeId { get; set; }
        public DateTime DateCreated { get; set; }
        public DateTime? DateRemoved { get; set; }
        public DateTime? Expires { get; set; }
        public string MessageText { get; set; }
    }
}
