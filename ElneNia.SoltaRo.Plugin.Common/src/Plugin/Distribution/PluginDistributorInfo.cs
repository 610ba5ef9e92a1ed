using System;
using System.Collections.Generic;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution.Model;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;

/// <summary>
/// Describes one distributor a plugin offers: its id (the key its settings are stored under), its
/// name, the contact fields it reads, its settings class and editor, and its image.
/// </summary>
public class PluginDistributorInfo
{
	public PluginDistributorInfo(IPluginFactory pluginFactory, string distributionId, string distributionName, List<DistributorField> fields, Type distributorType, Type distributorEditorType, string imageName, bool isPreview)
	{
		PluginName = pluginFactory.PluginName;
		DistributionId = distributionId;
		DistributionName = distributionName;
		Fields = fields ?? new List<DistributorField>();
		DistributorType = distributorType;
		DistributorEditorType = distributorEditorType;
		ImageName = imageName;
		IsPreview = isPreview;
	}

	public string PluginName { get; set; }
	public string DistributionId { get; set; }
	public string DistributionName { get; set; }
	public List<DistributorField> Fields { get; set; }
	/// <summary>
	/// The IDistributorSettings class; the repository creates default settings from it.
	/// </summary>
	public Type DistributorType { get; set; }
	public Type DistributorEditorType { get; set; }
	public string ImageName { get; set; }
	public bool IsPreview { get; set; }

	public override string ToString() => $"{PluginName}.{DistributionName}";
}
