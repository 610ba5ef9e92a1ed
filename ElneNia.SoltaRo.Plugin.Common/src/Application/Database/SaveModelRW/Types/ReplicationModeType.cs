namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;

/// <summary>
/// How a job parameter with several values multiplies the output: one report, page or job per
/// value, copies, or all values collated into one.
/// </summary>
public enum ReplicationModeType
{
	Report,
	Page,
	Job,
	Copy,
	Collate,
	CyclePermutation,
	RepeatDistinct,
	AllworkSheetsInUse,
	NewReportPerItemForWorksheet
}
