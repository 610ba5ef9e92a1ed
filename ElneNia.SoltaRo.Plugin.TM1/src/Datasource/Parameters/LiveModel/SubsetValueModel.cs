/*
 * Represents a parameter value that names a subset of a dimension on a server, with its items
 * fetched live from that subset rather than stored. GetItems asks the server's subset service for
 * the elements each time it is called, and GetDisplayItems reuses it. GetValue supplies the
 * server:dimension:subset text that GetExportString prefixes with SUBSET| and that ParseImport
 * splits back apart.
 */
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.TM1.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.TM1.Plugin;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Parameters.LiveModel
{
    public class SubsetValueModel : BaseParameterValueModel
    {
        public const string PARSEID = "SUBSET";

        public string Subset { get; set; }

        public string Dimension { get; set; }

        public string ServerName { get; set; }

        public SubsetValueModel(string serverName, string dimension, string subset)
        {
            ServerName = serverName;
            Dimension = dimension;
            Subset = subset;
        }

        public SubsetValueModel(SaveSubsetValueModel saveModel) : this(saveModel.ServerName, saveModel.Dimension, saveModel.Subset)
        {
        }

        public override Task<List<string>> GetItems(IPluginServiceProviderHostRw pluginServiceProviderHost)
        {
            var subsetService = pluginServiceProviderHost.GetPluginServiceProvider<TM1ServiceProviderRw>().GetPASubsetService(ServerName);
            // Nothing is cached, so each call reaches the server again and the caller waits for
            // it.
            var elements = subsetService.GetSubsetElements(Dimension, Subset, null);
            return Task.FromResult(elements);
        }

        private string GetValue()
        {
            // The field order here must match the order in which ParseImport reads the fields.
            return $"{ServerName}:{Dimension}:{Subset}";
        }

        protected override Task<string> GetDescriptionInternal(IPluginServiceProviderHostRw pluginServiceProviderHost)
        {
            // Shown as Dimension.Subset, without the server name.
            return Task.FromResult($"{Dimension}.{Subset}");
        }
        public override Task<List<string>> GetDisplayItems(IPluginServiceProviderHostRw pluginServiceProviderHost)
        {
            return GetItems(pluginServiceProviderHost);
        }

        public override Task<string> GetExportString(IPluginServiceProviderHostRw pluginServiceProviderHost)
        {
            return Task.FromResult($"{PARSEID}|{GetValue()}");
        }

        public override IParameterValueModel Clone()
        {
            // All three fields are strings, so the clone shares no changeable state with this
            // instance.
            return new SubsetValueModel(ServerName,Dimension,Subset);
        }

        public override ISaveParameterValueModel GetSaveModel()
        {
            return new SaveSubsetValueModel()
            {
                Subset = Subset,
                Dimension = Dimension,
                ServerName = ServerName
            };
        }

        public static IParameterValueModel ParseImport(string value)
        {
            // Splits on every colon; for "srv:Region:Top" the parts map in order to server,
            // dimension and subset, and any extra parts are dropped.
            var values = value.Split(':');
            
            if (values.Length < 3)
                return new NoneValueModel();
            
            var serverName = values[0];
            var dimension = values[1];
            var subset = values[2];

            return new SubsetValueModel(serverName, dimension, subset);
        }
    }
}
