namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;

/// <summary>
/// Where a job takes its burst sets from.
/// </summary>
public enum BurstModeOptionEnum
{
	None,
	Static,
	Sql,
	ExcelFile,
	Excel = ExcelFile
}
