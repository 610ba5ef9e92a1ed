using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.LiveModel;

/// <summary>
/// A fixed list of text items: each item is a value and its own display text. Exported as
/// "LIST|a;b;c", which the Native plugin imports back through ParseImport.
/// </summary>
public class ListValueModel : BaseParameterValueModel
{
    public const string PARSEID = "LIST";

    public List<string> Items { get; set; }

    public ListValueModel(List<string> items)
    {
        Items = items ?? new List<string>();
    }

    public ListValueModel(SaveListValueModel saveModel)
        : this(saveModel.Items?.ToList())
    {
    }

    /// <summary>
    /// Reads the ";"-separated text written after "LIST|" by GetExportString.
    /// </summary>
    public static ListValueModel ParseImport(string value)
    {
        return new ListValueModel(new SaveListValueModel(value ?? string.Empty));
    }

    public override Task<List<string>> GetItems(IPluginServiceProviderHostRw pluginServiceProviderHost)
    {
        return Task.FromResult(Items.ToList());
    }

    protected override Task<string> GetDescriptionInternal(IPluginServiceProviderHostRw pluginServiceProviderHost)
    {
        return Task.FromResult(string.Join("; ", Items));
    }

    public override Task<List<string>> GetDisplayItems(IPluginServiceProviderHostRw pluginServiceProviderHost)
    {
        return Task.FromResult(Items.ToList());
    }

    public override Task<string> GetExportString(IPluginServiceProviderHostRw pluginServiceProviderHost)
    {
        return Task.FromResult($"{PARSEID}|{string.Join(";", Items)}");
    }

    public override IParameterValueModel Clone()
    {
        return new ListValueModel(Items.ToList());
    }

    public override ISaveParameterValueModel GetSaveModel()
    {
        return new SaveListValueModel(Items);
    }
}
