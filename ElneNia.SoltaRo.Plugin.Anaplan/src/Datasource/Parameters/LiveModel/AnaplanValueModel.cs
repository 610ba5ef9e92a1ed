/*
 * Holds an Anaplan dimension filter as a parameter value: a workspace, model, module and
 * dimension, plus the chosen member ids. Item lists, cycle splitting, overrides and the export
 * string all work from MemberIds, while display names come from the Anaplan data provider reached
 * through the plugin host. Names are cached together with the ids they were fetched for. The cache
 * is restored from and written back to SaveAnaplanValueModel, and refreshed only when the id set
 * changes. ParseImport rebuilds a value from colon-separated import text.
 */
using ElneNia.SoltaRo.Plugin.Anaplan.Datasource.Parameters.LiveModel.UI;
using ElneNia.SoltaRo.Plugin.Anaplan.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Anaplan.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;
using ElneNia.Utils.Static.LinqExtensions.Net6;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Datasource.Parameters.LiveModel;

public class AnaplanValueModel : BaseParameterValueModel
{
    public const string PARSEID = "ANAPLAN";
    
    public string WorkspaceId { get; set; }
    public string ModelId { get; set; }
    public long ModuleId { get; set; }
    public long DimensionId { get; set; }
    public List<long> MemberIds { get; set; }

    /// <summary>
    /// Ids the cached names were fetched for; compared with MemberIds to decide whether
    /// _cachedMemberNames is stale.
    /// </summary>
    private List<long> _cachedMemberIds;
    private List<string> _cachedMemberNames;

    public AnaplanValueModel(string workspaceId, string modelId, long moduleId, long dimensionId, List<long> memberIds) : base()
    {
        WorkspaceId = workspaceId;
        ModelId = modelId;
        ModuleId = moduleId;
        DimensionId = dimensionId;
        // Copies the list, so later changes to the caller's list don't reach this model.
        MemberIds = [..memberIds];
    }

    public AnaplanValueModel(SaveAnaplanValueModel saveModel)
            : this(saveModel.WorkspaceId, saveModel.ModelId, saveModel.ModuleId, saveModel.DimensionId, saveModel.MemberIds)
    {
        // Restoring the cache lets a description be produced without a provider call, as long as
        // the saved ids still match MemberIds.
        _cachedMemberNames = saveModel.CachedMemberNames;
        _cachedMemberIds = saveModel.CachedMemberIds;
    }

    public override async Task<List<IParameterValueModel>> GetCycleJobItems(IPluginServiceProviderHostRw pluginServiceProviderHost, List<IParameterValue> parameters)
    {
        // Splits the value into one single-member model per id and keeps the other coordinates;
        // MemberIds [4, 9] gives two models holding [4] and [9].
        return [.. (await GetItems(pluginServiceProviderHost)).Select(long.Parse).Select(x => new AnaplanValueModel(WorkspaceId, ModelId, ModuleId, DimensionId, [x]))];
    }

    public override Task<List<string>> GetItems(IPluginServiceProviderHostRw pluginServiceProviderHost)
    {
        return Task.FromResult(MemberIds.Select(x => x.ToString()).ToList());
    }

    public override Task<List<string>> GetDisplayItems(IPluginServiceProviderHostRw pluginServiceProviderHost)
    {
        return Task.FromResult(pluginServiceProviderHost.GetPluginServiceProvider<AnaplanServiceProvider>().GetAnaplanDataProvider().GetModuleDataProvider(WorkspaceId, ModelId, ModuleId).GetMembers(DimensionId, MemberIds).Select(x => x.Label ?? x.Name).ToList());
    }

    public override Task<string> GetCustomDocumentProperty(IPluginServiceProviderHostRw pluginServiceProviderHost)
    {
        // The property name depends only on the dimension, e.g. DimensionId 7 gives
        // RWANAPLANFILTER_7.
        return Task.FromResult<string>($"RWANAPLANFILTER_{DimensionId}");
    }

    public override Task<string> GetExportString(IPluginServiceProviderHostRw pluginServiceProviderHost)
    {
        return Task.FromResult($"{PARSEID}|{WorkspaceId}:{ModelId}:{ModuleId}:{DimensionId}:{MemberIds.ToDelimitedList(";")}");
    }

    public override IParameterValueModel Clone()
    {
        return new AnaplanValueModel(WorkspaceId, ModelId, ModuleId, DimensionId, [..MemberIds]);
    }

    public override async Task<IParameterValueModel> OverriddenBy(IPluginServiceProviderHostRw pluginServiceProviderHost, IParameterValueModel overrideValue)
    {
        // An Anaplan override replaces this value entirely; any other kind keeps this workspace,
        // model, module and dimension and takes only the other value's items as member ids.
        if (overrideValue is AnaplanValueModel anaplanValue)
        {
            return anaplanValue.Clone();
        }
        else
        {
            AnaplanValueModel clone = Clone() as AnaplanValueModel;
            // Items that don't parse as a long are dropped, so items "12" and "abc" yield [12];
            // the clone's name cache starts empty because Clone uses the plain constructor.
            clone.MemberIds = (await overrideValue.GetItems(pluginServiceProviderHost)).Select(ParseLongOrDefault).Where(x => x != -1).ToList();

            return clone;
        }
    }

    public override ISaveParameterValueModel GetSaveModel()
    {
        var result = new SaveAnaplanValueModel()
        {
            WorkspaceId = WorkspaceId,
            ModelId = ModelId,
            ModuleId = ModuleId,
            DimensionId = DimensionId,
            MemberIds = MemberIds?.ToList()
        };

        // The cache lists are handed over as the same instances, whereas MemberIds is copied.
        result.CachedMemberNames = _cachedMemberNames;
        result.CachedMemberIds = _cachedMemberIds;

        return result;
    }

    protected override Task<string> GetDescriptionInternal(IPluginServiceProviderHostRw pluginServiceProviderHost)
    {
        UpdateCachedMemberNames(pluginServiceProviderHost);

        // A null cache gives just " ", since null concatenated with a string is that string.
        return Task.FromResult(_cachedMemberNames?.ToDelimitedList(", ") + " ");
    }

    public void UpdateCachedMemberNames(IPluginServiceProviderHostRw pluginServiceProviderHost)
    {
        // Keys are sorted before joining, so [3, 1] and [1, 3] count as the same set and cause no
        // refetch; two null lists also match.
        string cachedKey = _cachedMemberIds?.OrderBy(x => x).ToDelimitedList(", ");
        string currentKey = MemberIds?.OrderBy(x => x).ToDelimitedList(", ");

        if (cachedKey != currentKey)
        {
            _cachedMemberIds = MemberIds?.ToList();

            // GetDisplayItems does its work before returning an already completed task, so .Result
            // does not wait.
            _cachedMemberNames = GetDisplayItems(pluginServiceProviderHost).Result;
        }
    }

     public static IParameterValueModel ParseImport(string value)
    {
        List<string> parts = value.Split(':').ToList();

        // Anything but exactly five colon-separated fields, such as a workspace id that contains
        // ':', yields NoneValueModel.
        if (parts.Count != 5)
        {
            return new NoneValueModel();
        }

        string workspaceId = parts[0];
        string modelId = parts[1];
        long moduleId = ParseLongOrDefault(parts[2]);
        long dimensionId = ParseLongOrDefault(parts[3]);
        // E.g. "ws:m:12:34:5;x;7" gives module 12, dimension 34 and members [5, 7]; an empty last
        // field gives no members.
        List<long> memberIds = parts[4].Split(';').Select(ParseLongOrDefault).Where(x => x != -1).ToList();

        if(moduleId == -1 || dimensionId == -1)
        {
            return new NoneValueModel();
        }

        return new AnaplanValueModel(workspaceId, modelId, moduleId, dimensionId, memberIds);
    }

    /// <summary>
    /// -1 marks a failed parse, so callers treat a literal -1 the same way as unparsable text.
    /// </summary>
    private static long ParseLongOrDefault(string value)
    {
        if (!long.TryParse(value, out long result))
        {
            return -1;
        }

        return result;
    }
}
