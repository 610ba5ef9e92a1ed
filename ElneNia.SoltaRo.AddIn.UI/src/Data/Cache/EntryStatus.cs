using System;
using System.Runtime.InteropServices;

namespace ElneNia.SoltaRo.AddIn.Data.Cache
{
    /// <summary>
    /// Cached status of one journal entry (cube and entry number). IsDirty marks a status that must be
    /// read again from the server; StatusId holds the server's JournalEntryStatus value.
    /// </summary>
    [ComVisible(true)]
    public class EntryStatus : IEntryStatusInterface
    {
        public string Cube { get; set; }
        public string Id { get; set; }
        public bool IsDirty { get; set; }
        public int StatusId { get; set; }
        public string StatusDescr { get; set; }
        public string LastUpdatedBy { get; set; }
        public DateTime LastUpdatedDate { get; set; }
        public string FailReadReason { get; set; }
    }
}
