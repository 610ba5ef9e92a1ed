/*
 * Holds a parameter value made of an application, a cube, a dimension and a list of selected
 * member names, and moves it between live, save and text forms. The save-model constructor and
 * GetSaveModel convert to and from SaveOracleValueModel, Clone and GetCycleJobItems build new
 * instances, and GetExportString writes a tagged string whose part after the pipe has the form
 * ParseImport reads.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Oracle.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.LiveModel;
using ElneNia.Utils.Static.LinqExtensions.Net6;

namespace ElneNia.SoltaRo.Plugin.Oracle.Datasource.Parameters.LiveModel;

public class OracleValueModel : BaseParameterValueModel
{
    public const string PARSEID = "ORACLE";

    public string Application { get; set; }
    public string Cube { get; set; }
    public string Dimension { get; set; }
    public List<string> MemberNames { get; set; }

    public OracleValueModel(string application, string cube, string dimension, List<string> memberNames)
    {
        Application = application;
        Cube = cube;
        Dimension = dimension;
        // ToList copies the list, so later changes to the caller's list don't reach this model; a
        // null list throws ArgumentNullException.
        MemberNames = memberNames.ToList();
    }

    public OracleValueModel(SaveOracleValueModel saveModel) : this(saveModel.Application, saveModel.Cube,
        saveModel.Dimension, saveModel.MemberNames)
    {
    }

    public override async Task<List<IParameterValueModel>> GetCycleJobItems(IPluginServiceProviderHostRw pluginServiceProviderHost, List<IParameterValue> parameters)
    {
        // Splits the value into one model per member, each with a single-member list: members [A,
        // B] give two models, [A] and [B], sharing application, cube and dimension.
        var items = (await GetItems(pluginServiceProviderHost)).Select(x => new OracleValueModel(Application, Cube, Dimension, [x]));
        return items.ToList<IParameterValueModel>();
    }

    public override Task<List<string>> GetItems(IPluginServiceProviderHostRw pluginServiceProviderHost)
    {
        return Task.FromResult(MemberNames.Select(x => x.ToString()).ToList());
    }

    public override Task<List<string>> GetDisplayItems(IPluginServiceProviderHostRw pluginServiceProviderHost)
    {
        return Task.FromResult(MemberNames.ToList());
    }

    public override Task<string> GetCustomDocumentProperty(IPluginServiceProviderHostRw pluginServiceProviderHost)
    {
        return Task.FromResult($"RWORACLEFILTER_{Dimension}");
    }

    public override Task<string> GetExportString(IPluginServiceProviderHostRw pluginServiceProviderHost)
    {
        // For application App, cube Plan, dimension Entity and members E1, E2 this gives
        // "ORACLE|App:Plan:Entity:" followed by the members delimited by ";".
        return Task.FromResult($"{PARSEID}|{Application}:{Cube}:{Dimension}:{MemberNames.ToDelimitedList(";")}");
    }

    public override IParameterValueModel Clone()
    {
        // The member list is copied again, so the clone and the original can change their members
        // independently.
        return new OracleValueModel(Application, Cube, Dimension, MemberNames.ToList());
    }

    public override ISaveParameterValueModel GetSaveModel()
    {
        return new SaveOracleValueModel
        {
            Application = Application,
            Cube = Cube,
            Dimension = Dimension,
            MemberNames = MemberNames?.ToList()
        };
    }

    protected override Task<string> GetDescriptionInternal(IPluginServiceProviderHostRw pluginServiceProviderHost)
    {
        return Task.FromResult(MemberNames.ToDelimitedList(", ") + " ");
    }

    public static IParameterValueModel ParseImport(string value)
    {
        // The input must split into exactly four colon-separated parts, so "App:Plan:Entity:E1;E2"
        // gives members [E1, E2]; any other count, such as a name containing a colon, yields
        // NoneValueModel.
        var segments = value.Split(':').ToList();
        if (segments.Count != 4)
        {
            return new NoneValueModel();
        }
        else
        {
            var application = segments[0];
            var cube = segments[1];
            var dimension = segments[2];
            var members = segments[3].Split(';').ToList();

            return new OracleValueModel(application, cube, dimension, members);
        }
    }
}
