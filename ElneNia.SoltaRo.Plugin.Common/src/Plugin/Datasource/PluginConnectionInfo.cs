using System;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;

/// <summary>
/// Describes one connection type a plugin offers: its stored connection class, its editor and the
/// image shown for it (a file under images/administration, or an icon class list holding "fa ").
/// </summary>
public class PluginConnectionInfo
{
	public PluginConnectionInfo(IPluginFactory pluginFactory, string pluginConnectionTypeName, Type storedConnectionType, Type storedConnectionEditorType, string imageName)
	{
		PluginName = pluginFactory.PluginName;
		ConnectionName = pluginConnectionTypeName;
		StoredConnectionType = storedConnectionType;
		StoredConnectionEditorType = storedConnectionEditorType;
		ImageName = imageName;
	}

	public string PluginName { get; set; }
	public string ConnectionName { get; set; }
	public Type StoredConnectionType { get; set; }
	public Type StoredConnectionEditorType { get; set; }
	public string ImageName { get; set; }

	public override string ToString() => $"{PluginName}.{ConnectionName}";
}
