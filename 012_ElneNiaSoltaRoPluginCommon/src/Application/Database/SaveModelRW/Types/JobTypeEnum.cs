namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;

/// <summary>
/// The kind of project an entry of the navigation tree or a job stands for; the members are those
/// the business layer and the web app name.
/// </summary>
public enum JobTypeEnum
{
	Job,
	DataCollection,
	StandardIntegration,
	DataCollectionJobs,
	DataCollectionCampaign,
	FrameworkJob,
	Spreadsheet,
	Single,
	Test,
	QueMatic,
	Ixrovex
}
