/*
 * Models a repeater parameter. For each item of another named job parameter, it puts that item
 * into an MDX template, runs the query against a TM1 server, and returns the resulting element
 * list. The constructor that takes a save model and GetSaveModel move the same four strings in
 * both directions, and Clone rebuilds an instance from them. ResolveParameterReferences rewrites
 * MDXQuery in place, so any later expansion uses the resolved text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.TM1.Plugin;
using ElneNia.SoltaRo.Plugin.TM1.Utilities;
using ElneNia.Utils;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Parameters.LiveModel;


public class MDXRepeaterValueModel : BaseParameterValueModel, IRepeaterParameterValueModel
{
    /// <summary>
    /// Each source item name replaces this placeholder. string.Replace matches it exactly and
    /// case-sensitively, so a lowercase "%element%" stays in the query unchanged.
    /// </summary>
    public const string REPEAT_PARAMETER_VARIABLE = "%ELEMENT%";

    public string MDXQuery { get; set; }
    public string ServerName { get; set; }
    public string RepeatParameter { get; set; }
    public string Alias { get; set; }

    public MDXRepeaterValueModel(string serverName, string mdx, string alias, string sourceParameterName)
    {
        // Both constructor routes reach this line, so clones and models rebuilt from a save model
        // also report themselves as repeaters.
        IsRepeater = true;
        ServerName = serverName;
        MDXQuery = mdx;
        Alias = alias;
        RepeatParameter = sourceParameterName;

    }

    public MDXRepeaterValueModel(SaveMDXRepeaterValueModel saveModel) : this(saveModel.ServerName,
        saveModel.MDXQuery,
        saveModel.Alias, saveModel.RepeatParameter)
    {
    }

    public override async Task ResolveParameterReferences(IPluginServiceProviderHostRw pluginServiceProviderHost,
        List<IParameterValue> jobParameters)
    {
        MDXQuery = await ResolveParameterReferencesRegex(pluginServiceProviderHost, MDXQuery, jobParameters);
    }

    public override bool ContainsParameterReferences()
    {
        return ContainsParameterReferencesRegex(MDXQuery);
    }

    public override async Task<List<IParameterValueModel>> GetCycleJobItems(
        IPluginServiceProviderHostRw pluginServiceProviderHost,
        List<IParameterValue> parameters)
    {
        // Finds the first parameter whose Name exactly equals RepeatParameter. If none is found,
        // expansion stops with an exception instead of returning an empty list.
        var sourceParm = parameters.FirstOrDefault(x => x.Name == RepeatParameter);
        if (sourceParm is null)
        {
            throw new Exception($"Missing source parameter '{RepeatParameter}'");
        }

        var tm1 = pluginServiceProviderHost.GetPluginServiceProvider<TM1ServiceProviderRw>();
        var tm1SubsetService = tm1.GetPASubsetService(ServerName);
        // Example: source items Jan and Feb with MDXQuery {[Period].[%ELEMENT%].Children} run two
        // queries, one with [Jan] and one with [Feb]. AsOrdered keeps the resulting
        // RepeaterListValueModels in source order even though the queries run in parallel.
        return (await sourceParm.Value.GetItems(pluginServiceProviderHost))
            .AsParallel()
            .AsOrdered()
            .Select(elementName =>
            {
                var mdx = MDXQuery.Replace(REPEAT_PARAMETER_VARIABLE, elementName);
                // The single tm1SubsetService is shared by all the parallel queries. Alias is
                // passed to the lookup, and only the DisplayName of each returned element is kept.
                var elements = tm1SubsetService.GetElementsInfoFromMdx(mdx, null, Alias, false).Select(x => x.DisplayName).ToList();
                return new RepeaterListValueModel(RepeatParameter, elementName, elements);
            }).ToList<IParameterValueModel>();
    }

    public override Task<List<string>> GetItems(IPluginServiceProviderHostRw pluginServiceProviderHost)
    {
        // This throw happens synchronously, before any task is returned. A repeater's values come
        // only through GetCycleJobItems.
        throw new NotSupportedException($"GetItems is not supported for {nameof(MDXRepeaterValueModel)}");
    }

    public override Task<List<string>> GetDisplayItems(IPluginServiceProviderHostRw pluginServiceProviderHost)
    {
        // Delegates to GetItems, so it throws the same NotSupportedException.
        return GetItems(pluginServiceProviderHost);
    }

    protected override Task<string> GetDescriptionInternal(IPluginServiceProviderHostRw pluginServiceProviderHost)
    {
        return Task.FromResult($"MDX Repeater on {RepeatParameter} parameter");
    }

    public override Task<string> GetExportString(IPluginServiceProviderHostRw pluginServiceProviderHost)
    {
        return Task.FromResult(string.Empty);
    }

    public override IParameterValueModel Clone()
    {
        return new MDXRepeaterValueModel(ServerName, MDXQuery, Alias, RepeatParameter);
    }

    public override Common.Plugin.Datasource.Parameters.SaveModel.ISaveParameterValueModel GetSaveModel()
    {
        return new SaveMDXRepeaterValueModel()
        {
            MDXQuery = MDXQuery,
            ServerName = ServerName,
            Alias = Alias,
            RepeatParameter = RepeatParameter
        };
    }
}
