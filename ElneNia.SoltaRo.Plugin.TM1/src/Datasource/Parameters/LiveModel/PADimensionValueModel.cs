/*
 * Holds a parameter value that is a fixed list of element names, keeping the server, dimension and
 * subset it was picked from alongside. GetItems and GetDisplayItems both return that stored list
 * without contacting the server, and the description joins it with commas. Export writes
 * server:dimension:subset:elements with the elements separated by semicolons, and ParseImport
 * reads the same layout back.
 */
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.TM1.Plugin;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Parameters.LiveModel
{
    public class PADimensionValueModel : BaseParameterValueModel
    {
        public const string PARSEID = "PADIM";

        public List<string> Elements { get; set; }

        public string Subset { get; set; }

        public string Dimension { get; set; }

        public string ServerName { get; set; }
        
        public PADimensionValueModel(string serverName, string dimension, string? subset, List<string> elements)
        {
            ServerName = serverName;
            Elements = elements;
            Dimension = dimension;
            // Subset may be null; the export string then has an empty field between the dimension
            // and the elements.
            Subset = subset;
        }

        public PADimensionValueModel(SavePADimensionValueModel saveModel) : this(saveModel.ServerName, saveModel.Dimension, saveModel.Subset, saveModel.Elements)
        {
        }

        protected override Task<string> GetDescriptionInternal(IPluginServiceProviderHostRw pluginServiceProviderHost)
        {
            return Task.FromResult(string.Join(", ", Elements));
        }

        public override Task<List<string>> GetItems(IPluginServiceProviderHostRw pluginServiceProviderHost)
        {
            // Returns a copy so callers can change the list without altering this value.
            return Task.FromResult(Elements.ToList());
        }
        public override Task<List<string>> GetDisplayItems(IPluginServiceProviderHostRw pluginServiceProviderHost)
        {
            return GetItems(pluginServiceProviderHost);
        }

        public override Task<string> GetExportString(IPluginServiceProviderHostRw pluginServiceProviderHost)
        {
            return Task.FromResult($"{PARSEID}|{ServerName}:{Dimension}:{Subset}:{string.Join(";", Elements)}");
        }

        public override IParameterValueModel Clone()
        {
            // The element list is copied so the clone and the original never share one list.
            return new PADimensionValueModel(ServerName, Dimension, Subset, Elements.ToList());
        }

        public override ISaveParameterValueModel GetSaveModel()
        {
            return new SavePADimensionValueModel()
            {
                Elements = Elements.ToList(),
                Subset = Subset,
                Dimension = Dimension,
                ServerName = ServerName,
            };
        }

        public static IParameterValueModel ParseImport(string value)
        {
            // Every colon splits here: "srv:Region:Top:East;West" gives subset "Top" and the
            // elements East and West, and any parts beyond the fourth are ignored.
            var values = value.Split(':');
            
            if (values.Length < 4)
                return new NoneValueModel();
            
            var serverName = values[0];
            var dimension = values[1];
            
            var subset = values[2];
            // An empty element field yields a list holding one empty string, not an empty list.
            var elements = values[3].Split(';').ToList();

            return new PADimensionValueModel(serverName, dimension, subset, elements);
        }
    }
}
