/*
 * Represents a report parameter that picks members of one named dimension from adaptive metadata,
 * either as a manual list of element ids or as a single attribute element. GetElements fetches the
 * metadata with the held access rules and filters the dimension. GetElementNamesOrIds then groups
 * the members by depth into item strings. GetCycleJobItems turns each item string back into its
 * own Manual model, passing the same access rules on. The export string and the save model let the
 * selection round-trip, and ParseImport reads the text after the "AIDIM|" prefix that
 * GetExportString writes.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Database.SaveModel;
using ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Adaptive.Plugin;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model.Parameters;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Parameters.LiveModel;

public class AIValueModel : BaseParameterValueModel
{
	/// <summary>
	/// Prefix written at the start of the export string and inside the custom document property.
	/// </summary>
	public const string PARSEID = "AIDIM";

	public string DimensionName { get; set; }

	public BurstTypeEnum BurstType { get; set; }

	public DisplayTypeEnum DisplayType { get; set; }

	public ManualOptions ManualOptions { get; set; }

	public AttributeOptions AttributeOptions { get; set; }

	/// <summary>
	/// Passed to every metadata lookup except those in GetExportString and ParseImport, which pass
	/// null. It is also handed to each model built by GetCycleJobItems, Clone and OverriddenBy, so
	/// the derived models share the same list.
	/// </summary>
	private List<SaveAdaptiveAccessRule> _accessRules;

	/// <summary>
	/// Both option objects are always created, so later code reads AttributeOptions and
	/// ManualOptions without null checks. The manualSelection list is stored by reference, so the
	/// caller shares it.
	/// </summary>
	public AIValueModel(string dimensionName, BurstTypeEnum burstType, DisplayTypeEnum displayType, string attributeDimensionId, long attributeElementId, List<int> manualSelection, List<SaveAdaptiveAccessRule> accessRules = null)
	{
		_accessRules = accessRules;
		DimensionName = dimensionName;
		BurstType = burstType;
		DisplayType = displayType;
		AttributeOptions = new AttributeOptions
		{
			AttributeDimension = attributeDimensionId,
			AttributeElement = attributeElementId
		};
		ManualOptions = new ManualOptions
		{
			ManualSelection = manualSelection
		};
	}

	/// <summary>
	/// The save model carries no access rules, so they stay null until SetMetadata supplies some.
	/// </summary>
	public AIValueModel(SaveAIValueModel saveModel)
		: this(saveModel.DimensionName, saveModel.BurstType, saveModel.DisplayType, saveModel.AttributeDimension, saveModel.AttributeElement, saveModel.ManualSelection)
	{
	}

	public override void SetMetadata(SerializableMetadataModel jobMetadata, SerializableMetadataModel contactMetadata)
	{
		// A missing or empty rule list leaves the current rules in place, so contact metadata
		// without rules never clears rules given at construction; a non-empty list is copied with
		// ToList.
		List<SaveAdaptiveAccessRule> accessRules = contactMetadata?.GetMetadata<ContactAdaptiveMetadata>().AccessRules;
		if (accessRules != null && accessRules.Any())
		{
			_accessRules = accessRules.ToList();
		}
		base.SetMetadata(jobMetadata, contactMetadata);
	}

	public override async Task<List<IParameterValueModel>> GetCycleJobItems(IPluginServiceProviderHostRw pluginServiceProviderHost, List<IParameterValue> parameters)
	{
		List<string> items = await GetItems(pluginServiceProviderHost);
		List<IParameterValueModel> res = new List<IParameterValueModel>();
		foreach (string item in items)
		{
			// A "[" marks a consolidated group written by GetElementNamesOrIds. For example,
			// "[4,7]" becomes one Consolidation model over ids 4 and 7, while "12" becomes a
			// Details model over id 12 alone.
			if (item.Contains("["))
			{
				// An item that fails JSON parsing is skipped, and so is a plain item that is not
				// an integer; neither raises an error.
				try
				{
					List<int> ids = JsonConvert.DeserializeObject<List<int>>(item);
					res.Add(new AIValueModel(DimensionName, BurstTypeEnum.Manual, DisplayTypeEnum.Consolidation, null, 0L, ids, _accessRules));
				}
				catch (Exception)
				{
				}
			}
			else if (int.TryParse(item, out var id))
			{
				res.Add(new AIValueModel(DimensionName, BurstTypeEnum.Manual, DisplayTypeEnum.Details, null, 0L, new List<int> { id }, _accessRules));
			}
		}
		return res;
	}

	public override async Task<List<string>> GetItems(IPluginServiceProviderHostRw pluginServiceProviderHost)
	{
		List<AdaptiveMember> elements = await GetElements(pluginServiceProviderHost);
		return GetElementNamesOrIds(elements);
	}

	public override async Task<List<string>> GetDisplayItems(IPluginServiceProviderHostRw pluginServiceProviderHost)
	{
		List<AdaptiveMember> elements = await GetElements(pluginServiceProviderHost);
		return GetElementNamesOrIds(elements, returnId: false);
	}

	private async Task<List<AdaptiveMember>> GetElements(IPluginServiceProviderHostRw pluginServiceProviderHost)
	{
		// With no burst or no dimension name there is nothing to expand, so GetItems,
		// GetDisplayItems and GetCycleJobItems all return empty lists.
		if (BurstType == BurstTypeEnum.None || string.IsNullOrEmpty(DimensionName))
		{
			return new List<AdaptiveMember>();
		}
		return (await pluginServiceProviderHost.GetPluginServiceProvider<AdaptiveServiceProvider>().GetAdaptiveMetadata(_accessRules)).GetDimension(DimensionName).GetFilteredElements(BurstType, ManualOptions, AttributeOptions);
	}

	/// <summary>
	/// Members are grouped by Depth, in the order each depth first appears. Take a depth group with
	/// ids 4 and 7 named A and B. Details gives "4","7" as ids or "A","B" as names. Consolidation
	/// alone gives "[4,7]" or "Summary".
	/// </summary>
	private List<string> GetElementNamesOrIds(List<AdaptiveMember> elements, bool returnId = true)
	{
		List<string> items = new List<string>();
		foreach (IGrouping<int, AdaptiveMember> grouping in from x in elements
			group x by x.Depth)
		{
			List<string> elementIds = grouping.Select((AdaptiveMember y) => y.Id.ToString()).ToList();
			List<string> elementNames = grouping.Select((AdaptiveMember y) => y.Name.ToString()).ToList();
			// A group with a single member is always listed as itself, even under Consolidation
			// only, and never gets a bracketed form.
			if (DisplayType == DisplayTypeEnum.None || DisplayType.HasFlag(DisplayTypeEnum.Details) || grouping.Count() == 1)
			{
				items.AddRange(returnId ? elementIds : elementNames);
			}
			if (DisplayType.HasFlag(DisplayTypeEnum.Consolidation) && grouping.Count() > 1)
			{
				items.Add(returnId ? ("[" + string.Join(",", elementIds) + "]") : "Summary");
			}
		}
		return items;
	}

	public override async Task<string> GetExportString(IPluginServiceProviderHostRw pluginServiceProviderHost)
	{
		if (BurstType == BurstTypeEnum.None || string.IsNullOrEmpty(DimensionName))
		{
			return string.Empty;
		}
		// The export resolves names against metadata fetched without access rules.
		AdaptiveMetadata metadata = await pluginServiceProviderHost.GetPluginServiceProvider<AdaptiveServiceProvider>().GetAdaptiveMetadata(null);
		if (BurstType == BurstTypeEnum.Manual)
		{
			AdaptiveDimension dimension = metadata.GetDimension(DimensionName);
			// Ids that no longer resolve to an element are dropped, so the export lists only names
			// that can be found. For example, ids {4,9} where only 4 is named North give
			// "AIDIM|Region;North".
			List<string> memberNames = (from x in ManualOptions.ManualSelection.Select((int x) => dimension?.GetElementById(x)).Select((AdaptiveMember x) => x?.Name)
				where x != null
				select x).ToList();
			return $"{PARSEID}|{DimensionName};{string.Join(";", memberNames)}";
		}
		if (BurstType == BurstTypeEnum.Attribute)
		{
			// The attribute dimension is stored by internal id but exported by name. If either the
			// dimension or the element is not found, the export is empty.
			AdaptiveDimension dimensionByInternalId = metadata.GetDimensionByInternalId(AttributeOptions.AttributeDimension);
			AdaptiveMember elementById = dimensionByInternalId?.GetElementById(AttributeOptions.AttributeElement);
			if (dimensionByInternalId == null || elementById == null)
			{
				return string.Empty;
			}
			return $"{PARSEID}|{DimensionName}:{dimensionByInternalId.Name}:{elementById.Name}";
		}
		return string.Empty;
	}

	public override IParameterValueModel Clone()
	{
		// The manual selection is copied, so editing the clone's list leaves this model unchanged;
		// the access-rule list is still shared.
		return new AIValueModel(DimensionName, BurstType, DisplayType, AttributeOptions.AttributeDimension, AttributeOptions.AttributeElement, ManualOptions.ManualSelection.ToList(), _accessRules);
	}

	public override async Task<string> GetCustomDocumentProperty(IPluginServiceProviderHostRw pluginServiceProviderHost)
	{
		// The underscores in the internal id become colons. If the dimension is not found, text is
		// null and the result is just "RW4AIDIM_".
		string text = (await pluginServiceProviderHost.GetPluginServiceProvider<AdaptiveServiceProvider>().GetAdaptiveMetadata(_accessRules)).GetDimension(DimensionName)?.InternalId.Replace('_', ':');
		return "RW4" + PARSEID + "_" + text;
	}

	public override async Task<IParameterValueModel> OverriddenBy(IPluginServiceProviderHostRw pluginServiceProviderHost, IParameterValueModel overrideValue)
	{
		// An override of the same type replaces the dimension, burst type, selection and
		// attribute, but keeps this model's DisplayType and access rules. The override's selection
		// list is used without copying.
		if (overrideValue is AIValueModel overrideValueModel)
		{
			return new AIValueModel(overrideValueModel.DimensionName, overrideValueModel.BurstType, DisplayType, overrideValueModel.AttributeOptions.AttributeDimension, overrideValueModel.AttributeOptions.AttributeElement, overrideValueModel.ManualOptions.ManualSelection, _accessRules);
		}
		// Any other override is mapped by name. Its items are looked up in this model's dimension,
		// names that do not match are dropped, and the result is a Manual selection. This path
		// throws when no metadata is available.
		AdaptiveMetadata adaptiveMetadata = await pluginServiceProviderHost.GetPluginServiceProvider<AdaptiveServiceProvider>().GetAdaptiveMetadata(_accessRules);
		if (adaptiveMetadata == null)
		{
			throw new Exception("A Workday Adaptive Planning server connection is required");
		}
		AdaptiveDimension dimension = adaptiveMetadata.GetDimension(DimensionName);
		List<int> manualSelection = (await overrideValue.GetItems(pluginServiceProviderHost)).Select((string x) => dimension.GetElementByName(x)).Where((AdaptiveMember x) => x != null).Select((AdaptiveMember x) => (int)x.Id).ToList();
		return new AIValueModel(DimensionName, BurstTypeEnum.Manual, DisplayType, null, 0L, manualSelection, _accessRules);
	}

	public override ISaveParameterValueModel GetSaveModel()
	{
		// ManualSelection is passed by reference, so the save model and this instance share one
		// list.
		return new SaveAIValueModel
		{
			DimensionName = DimensionName,
			BurstType = BurstType,
			DisplayType = DisplayType,
			ManualSelection = ManualOptions.ManualSelection,
			AttributeDimension = AttributeOptions.AttributeDimension,
			AttributeElement = AttributeOptions.AttributeElement
		};
	}

	protected override async Task<string> GetDescriptionInternal(IPluginServiceProviderHostRw pluginServiceProviderHost)
	{
		AdaptiveServiceProvider adaptiveServiceProvider = pluginServiceProviderHost.GetPluginServiceProvider<AdaptiveServiceProvider>();
		// With no burst, the text describes only the display mode, for example "Details".
		if (BurstType == BurstTypeEnum.None)
		{
			if (DisplayType == DisplayTypeEnum.Details)
			{
				return "Details";
			}
			if (DisplayType == DisplayTypeEnum.Consolidation)
			{
				return "Consolidated";
			}
			if (DisplayType == DisplayTypeEnum.DetailsAndConsolidation)
			{
				return "Details & consolidated";
			}
			return string.Empty;
		}
		if (BurstType == BurstTypeEnum.Manual)
		{
			List<string> memberNames = new List<string>();
			AdaptiveMetadata adaptiveMetadata = await adaptiveServiceProvider.GetAdaptiveMetadata(_accessRules);
			if (adaptiveMetadata != null)
			{
				AdaptiveDimension dimension = adaptiveMetadata.GetDimension(DimensionName);
				// Ids that do not resolve still yield a null entry, so memberNames.Count matches
				// the selection size. If metadata is missing, the list stays empty.
				memberNames = ManualOptions.ManualSelection.Select((int x) => dimension?.GetElementById(x)).Select((AdaptiveMember x) => x?.Name).ToList();
			}
			if (memberNames.Count == 1)
			{
				if (DisplayType == DisplayTypeEnum.Details)
				{
					return memberNames.First() + " details";
				}
				if (DisplayType == DisplayTypeEnum.Consolidation)
				{
					return memberNames.First() + " consolidated";
				}
				if (DisplayType == DisplayTypeEnum.DetailsAndConsolidation)
				{
					return memberNames.First() + " details & consolidated";
				}
				return memberNames.First() ?? "";
			}
			// When several ids are selected, the text uses only the count; for example, three ids
			// under Details give "3 item(s) details".
			if (DisplayType == DisplayTypeEnum.Details)
			{
				return $"{ManualOptions.ManualSelection.Count} item(s) details";
			}
			if (DisplayType == DisplayTypeEnum.Consolidation)
			{
				return $"{ManualOptions.ManualSelection.Count} item(s) consolidated";
			}
			if (DisplayType == DisplayTypeEnum.DetailsAndConsolidation)
			{
				return $"{ManualOptions.ManualSelection.Count} item(s) details & consolidated";
			}
			// With any other display type, resolved names are listed, for example "2 Entries:
			// North,South". Without metadata only the count remains, for example "2 Entries".
			return (memberNames.Count > 0) ? $"{memberNames.Count} Entries: {string.Join(",", memberNames)}" : $"{ManualOptions.ManualSelection.Count} Entries";
		}
		if (BurstType == BurstTypeEnum.Attribute)
		{
			// If metadata cannot be fetched, the text falls back to a generic "Attribute …" label
			// that keeps only the display mode.
			AdaptiveMetadata adaptiveMetadata = await adaptiveServiceProvider.GetAdaptiveMetadata(_accessRules);
			if (adaptiveMetadata != null)
			{
				AdaptiveDimension dimensionByInternalId = adaptiveMetadata.GetDimensionByInternalId(AttributeOptions.AttributeDimension);
				AdaptiveMember elementById = dimensionByInternalId?.GetElementById(AttributeOptions.AttributeElement);
				if (DisplayType == DisplayTypeEnum.Details)
				{
					return dimensionByInternalId?.Name + " " + elementById?.Name + " details";
				}
				if (DisplayType == DisplayTypeEnum.Consolidation)
				{
					return dimensionByInternalId?.Name + " " + elementById?.Name + " consolidated";
				}
				if (DisplayType == DisplayTypeEnum.DetailsAndConsolidation)
				{
					return dimensionByInternalId?.Name + " " + elementById?.Name + " details & consolidated";
				}
				return dimensionByInternalId?.Name + " " + elementById?.Name;
			}
			if (DisplayType == DisplayTypeEnum.Details)
			{
				return "Attribute details";
			}
			if (DisplayType == DisplayTypeEnum.Consolidation)
			{
				return "Attribute consolidated";
			}
			if (DisplayType == DisplayTypeEnum.DetailsAndConsolidation)
			{
				return "Attribute details & consolidated";
			}
			return string.Empty;
		}
		return string.Empty;
	}

	public static async Task<IParameterValueModel> ParseImport(string value, IPluginServiceProviderHostRw pluginServiceProviderHost)
	{
		// Import resolves names without access rules, like the export.
		AdaptiveMetadata adaptiveMetadata = await pluginServiceProviderHost.GetPluginServiceProvider<AdaptiveServiceProvider>().GetAdaptiveMetadata(null);
		// The attribute form needs exactly three colon-separated parts, and both dimensions and
		// the element must resolve; anything else imports as NoneValueModel. The attribute
		// dimension is stored by its internal id, which export and description use to look it
		// up.
		if (value.Contains(":"))
		{
			string[] parts = value.Split(':');
			if (parts.Length != 3)
			{
				return new NoneValueModel();
			}
			string dimensionName = parts[0];
			string attributeDimensionName = parts[1];
			string name = parts[2];
			if (adaptiveMetadata.GetDimension(dimensionName) == null)
			{
				return new NoneValueModel();
			}
			AdaptiveDimension dimension = adaptiveMetadata.GetDimension(attributeDimensionName);
			if (dimension == null)
			{
				return new NoneValueModel();
			}
			long? elementId = dimension.GetElementByName(name)?.Id;
			if (!elementId.HasValue)
			{
				return new NoneValueModel();
			}
			return new AIValueModel(dimensionName, BurstTypeEnum.Attribute, DisplayTypeEnum.None, dimension.InternalId, elementId.Value, new List<int>());
		}
		// The manual form is "Dimension;name;name…", where the first part names the dimension and
		// the rest name its members. For example, "Region;North;Nowhere" yields only North's id
		// when Nowhere does not exist.
		List<string> source = value.Split(';').ToList();
		string manualDimensionName = source.FirstOrDefault();
		// An empty value or a value with a leading ";" has no dimension name and imports as
		// NoneValueModel.
		if (string.IsNullOrEmpty(manualDimensionName))
		{
			return new NoneValueModel();
		}
		source = source.Skip(1).ToList();
		AdaptiveDimension manualDimension = adaptiveMetadata.GetDimension(manualDimensionName);
		if (manualDimension == null)
		{
			return new NoneValueModel();
		}
		List<int> manualSelection = (from x in source.Select((string x) => manualDimension?.GetElementByName(x)?.Id)
			where x.HasValue
			select (int)x.Value).ToList();
		// Manual imports get DisplayTypeEnum.None, an empty attribute dimension and element -1.
		// Their access rules stay null until SetMetadata is called.
		return new AIValueModel(manualDimensionName, BurstTypeEnum.Manual, DisplayTypeEnum.None, string.Empty, -1L, manualSelection);
	}
}
