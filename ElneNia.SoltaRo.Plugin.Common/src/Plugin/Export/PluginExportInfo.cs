using System;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Export;

/// <summary>
/// Describes one export provider a plugin offers, by the id that IPluginServiceProvider
/// .CreateExportProvider takes, its name and its editor.
/// </summary>
public class PluginExportInfo
{
	public PluginExportInfo(IPluginFactory pluginFactory, string exportId, string exportName, Type exportEditorType)
	{
		PluginName = pluginFactory.PluginName;
		ExportId = exportId;
		ExportName = exportName;
		ExportEditorType = exportEditorType;
	}

	public string PluginName { get; set; }
	public string ExportId { get; set; }
	public string ExportName { get; set; }
	public Type ExportEditorType { get; set; }

	public override string ToString() => $"{PluginName}.{ExportName}";
}
