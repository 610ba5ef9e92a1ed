namespace ElneNia.SoltaRo.Plugin.Common.Application.ApiServices;

/// <summary>
/// What a plugin service provider's connections are used for and how they talk to their system;
/// the host sets it on every provider it hands out. The members are those the plugins and hosts
/// name.
/// </summary>
public enum ConnectionTypeEnum
{
	Http,
	HttpClient,
	HTTPGet,
	REST,
	RestApi,
	RestV2,
	ApiServer,
	SQL,
	TM1,
	Live,
	Both,
	DEWorkflow,
	DataCollection,
	Distribution,
	Parameters
}
