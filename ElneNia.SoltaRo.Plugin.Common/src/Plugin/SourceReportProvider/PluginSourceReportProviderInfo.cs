using System;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider;

/// <summary>
/// Describes one source report provider a plugin offers. Its name is the ProviderTypeDisplayName
/// of a fresh settings object of the given type.
/// </summary>
public class PluginSourceReportProviderInfo
{
	public PluginSourceReportProviderInfo(IPluginFactory pluginFactory, Type providerSettingsType, Type providerSettingsEditorType, string imageName)
	{
		PluginName = pluginFactory.PluginName;
		ProviderSettingsType = providerSettingsType;
		ProviderSettingsEditorType = providerSettingsEditorType;
		ImageName = imageName;
		SourceReportProviderName = (Activator.CreateInstance(providerSettingsType) as ISourceReportProviderSettings)?.ProviderTypeDisplayName
		                           ?? providerSettingsType.Name;
	}

	public string PluginName { get; set; }
	public string SourceReportProviderName { get; set; }
	public Type ProviderSettingsType { get; set; }
	public Type ProviderSettingsEditorType { get; set; }
	public string ImageName { get; set; }

	public override string ToString() => $"{PluginName}.{SourceReportProviderName}";
}
