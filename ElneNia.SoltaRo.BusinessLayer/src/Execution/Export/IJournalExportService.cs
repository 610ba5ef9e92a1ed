/*
 * Produces a MemoryStream for each export kind: full journal entries, per-cube entry summaries,
 * account activity and intercompany balance reconciliations. Every method takes
 * JournalExportOptions, and the intercompany export also needs a rollup name and string-keyed
 * session dimension selections.
 */
using System.Collections.Generic;
using System.IO;
using ElneNia.SoltaRo.BusinessLayer.Execution.Export.Model;
using ElneNia.SoltaRo.Framework.Data.Interco;
using ElneNia.SoltaRo.Framework.Data.Journals;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Export;

public interface IJournalExportService
{
    MemoryStream JournalExportToFile(List<JournalEntryDto> journalEntries, JournalExportOptions options);
    MemoryStream JournalSummaryExportToFile(string cubeName, List<JournalEntryDescriptorDto> journalEntryDescriptors, JournalExportOptions options);
    MemoryStream JournalAccountActivityExportToFile(List<JournalAccountActivityDto> journalAccountActivitySummaries, JournalExportOptions options);
    MemoryStream IntercompanyTransactionsExportToFile(string cubeName, string intercoRollupName, Dictionary<string, string> sessionDimensionSelections, List<IntercoBalanceReconciliationDto> intercoBalances, JournalExportOptions options);
}
