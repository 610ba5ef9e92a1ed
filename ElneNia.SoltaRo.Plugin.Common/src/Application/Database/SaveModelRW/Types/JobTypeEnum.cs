namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW.Types;

/// <summary>
/// The kind of project an entry of the navigation tree or a job stands for; the members are those
/// the business layer and the web app name.
/// </summary>
public enum JobTypeEnum
{
	Job,
	DataCollection,
	FrameworkJob,
	Spreadsheet,
	Single,
	Test,
	QueMatic,
	Ixrovex,
	// The job databases and the repository name the same two kinds differently.
	StandardIntegration = Job,
	DataCollectionJobs = DataCollection,
	// The data-collection browser reads its campaigns' files under this name.
	DataCollectionCampaign = DataCollection
}
