using System;
using System.Runtime.InteropServices;

namespace ElneNia.SoltaRo.AddIn.Data.Cache
{
    /// <summary>
    /// The status of one journal entry as the COM add-in hands it to the worksheet functions of the
    /// XLL add-in (CwGetJournalStatus).
    /// </summary>
    [ComVisible(true)]
    public interface IEntryStatusInterface
    {
        bool IsDirty { get; }
        int StatusId { get; }
        string StatusDescr { get; }
        string LastUpdatedBy { get; }
        DateTime LastUpdatedDate { get; }
    }
}
