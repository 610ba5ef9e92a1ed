/*
 * A parameter value that holds one Sample string and converts to and from its save model and an
 * export string. GetCycleJobItems turns each string from GetItems into its own PigmentValueModel,
 * so a cycle produces one value per item. OverriddenBy, Clone and GetSaveModel all build new
 * objects that carry only Sample.
 */
#region

using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Pigment.Datasource.Parameters.SaveModel;

#endregion

namespace ElneNia.SoltaRo.Plugin.Pigment.Datasource.Parameters.LiveModel;

public class PigmentValueModel : BaseParameterValueModel
{
	/// <summary>
	/// Matches the prefix GetExportString writes and the type that
	/// PigmentFactoryProvider.ImportParameterValue checks, although that method compares against
	/// its own literal rather than this constant.
	/// </summary>
	public const string PARSEID = "PIGMENT";
	public string Sample { get; set; }

	public PigmentValueModel(string sample)
	{
		Sample = sample;
	}

	public PigmentValueModel(SavePigmentValueModel saveModel) : this(saveModel.Sample)
	{
	}

	public override async Task<List<IParameterValueModel>> GetCycleJobItems(
		IPluginServiceProviderHostRw pluginServiceProviderHost,
		List<IParameterValue> parameters)
	{
		// Example: items "a", "b", "c" become three models with Sample "a", "b" and "c", in the
		// same order.
		string[] analysisOIDs = (await GetItems(pluginServiceProviderHost)).ToArray();

		return analysisOIDs.Select(x =>
		{
			return new PigmentValueModel(x);
		})
		.ToList<IParameterValueModel>();
	}

	public override Task<List<string>> GetItems(
		IPluginServiceProviderHostRw pluginServiceProviderHost)
	{
		return Task.FromResult(
			(new[]
			{
				"a",
				"b",
				"c",
			}).ToList()
		);
	}

	public override Task<List<string>> GetDisplayItems(
		IPluginServiceProviderHostRw pluginServiceProviderHost)
	{
		return Task.FromResult((new[]
		{
			"a",
			"b",
			"c",
		}).ToList());
	}

	public override Task<string> GetCustomDocumentProperty(
		IPluginServiceProviderHostRw pluginServiceProviderHost)
	{
		string pigmentDimension = "somedim";
		return Task.FromResult($"RWPIGMENTFILTER_{pigmentDimension}");
	}

	public override Task<string> GetExportString(
		IPluginServiceProviderHostRw pluginServiceProviderHost)
	{
		// Example: Sample "x" gives "PIGMENT|x:". The trailing colon gives the value at least two
		// colon-separated parts, which is the minimum ParseImport needs.
		return Task.FromResult($"PIGMENT|{Sample}:");
	}

	public override IParameterValueModel Clone()
	{
		return new PigmentValueModel(Sample);
	}

	/// <summary>
	/// An override of this same type wins and is returned as a copy. Any other type, including
	/// null, is ignored and a copy of this value is returned. Because both branches clone, the
	/// caller never receives either input object itself.
	/// </summary>
	public override async Task<IParameterValueModel> OverriddenBy(
		IPluginServiceProviderHostRw pluginServiceProviderHost,
		IParameterValueModel overrideValue)
	{
		// Can this override that
		if (overrideValue is PigmentValueModel pigmentValue)
		{
			return pigmentValue.Clone();
		}

		return Clone();
	}

	/// <summary>
	/// Only Sample is saved, and the SavePigmentValueModel constructor reads back only Sample, so
	/// any other state would be lost on a round trip.
	/// </summary>
	public override ISaveParameterValueModel GetSaveModel()
	{
		return new SavePigmentValueModel
		{
			Sample = Sample
		};
	}

	protected override Task<string> GetDescriptionInternal(IPluginServiceProviderHostRw pluginServiceProviderHost)
	{
		return Task.FromResult($"{Sample} ");
	}

	/// <summary>
	/// Needs at least two colon-separated parts, and only the first is kept. For example, "s:"
	/// (as GetExportString writes it) or "s:1:2:3:4" gives Sample "s", while "s" gives
	/// NoneValueModel. A null value throws on Split.
	/// </summary>
	public static IParameterValueModel ParseImport(string value)
	{
		var split = value.Split(':').ToList();

		if (split.Count < 2)
		{
			return new NoneValueModel();
		}

		return new PigmentValueModel(split[0]);
	}
}
