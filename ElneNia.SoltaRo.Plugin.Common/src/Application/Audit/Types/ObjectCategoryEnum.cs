namespace ElneNia.SoltaRo.Plugin.Common.Application.Audit.Types;

/// <summary>
/// The kind of object an audit scope is about. Entries inside a HostApplication or AuditLog scope
/// are not written.
/// </summary>
public enum ObjectCategoryEnum
{
	HostApplication,
	Application,
	AuditLog,
	Administrator,
	Api,
	CloudAPI,
	Authentication,
	Login,
	Settings,
	PlatformSetting,
	System,
	Database,
	Datasource,
	SourceData,
	Cube,
	Job,
	Workflow,
	Integration,
	Contact,
	Distributor,
	GlobalVariable,
	MessageTemplate
}
