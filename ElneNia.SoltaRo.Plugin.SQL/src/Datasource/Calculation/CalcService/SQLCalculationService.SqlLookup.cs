/*
 * Turns a stored SQL lookup into a new SQL value. CalculateValueModel runs the saved query on the
 * named connection and folds the first column of every row into one CONCAT expression.
 * ResolveCalculationServices builds the saved model from the "connection" and "query" arguments.
 * Both reach the database through the host's SQLServiceProvider, which hands out one cached
 * provider per connection name.
 */
using System;
using System.Collections.Generic;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.Formulas;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.SoltaRo.Plugin.SQL.Datasource.Parameters.LiveModel;
using System.Data;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.SQL.Datasource.Connections;
using System.Threading.Tasks;
using ElneNia.SoltaRo.Plugin.SQL.Plugin;
using System.Linq;
using Microsoft.Data.SqlClient;

namespace ElneNia.SoltaRo.Plugin.SQL.Datasource.Calculation.CalcService
{
    public class SQLCalculationService : BaseDatasourceCalculationService<SQLCalculationServiceModel>
    {
        public SQLCalculationService(IEvaluatorService evaluatorService) : base(evaluatorService)
        {
        }
        public override async Task<IParameterValueModel> CalculateValueModel(IPluginServiceProviderHostRw pluginServiceProviderHost, string[] parameters, IParameterValueModel currentValue, Dictionary<string, SerializableMetadataModel> metdata, Dictionary<string, object> dynamicParameters)
        {
            SQLCalculationServiceModel serviceModel = GetServiceModel(currentValue);
            // Runs synchronously through SQLProviderRw's retrying ExecuteSQLQuery. GetSQLProvider
            // throws when no SQL connection has the stored name.
            DataTable result = pluginServiceProviderHost.GetPluginServiceProvider<SQLServiceProvider>().GetSQLProvider(serviceModel.Connection).ExecuteSQLQuery(serviceModel.Query);
            if (result.Columns.Count > 0)
                return new SQLValueModel(serviceModel.Connection, $@"CONCAT({string.Join(",", result.Rows.Cast<DataRow>().Select(x => $@"'{x.ItemArray[0]?.ToString().Replace("'", "''")}'"))})");
            else return new SQLValueModel(serviceModel.Connection, "");
        }
        public override async Task<List<CalculationService>> ResolveCalculationServices(IPluginServiceProviderHostRw pluginServiceProviderHost, Dictionary<string, string> arguments)
        {
            // Indexing throws KeyNotFoundException when either argument is missing.
            string connection = arguments["connection"];
            string query = arguments["query"];
            SQLCalculationServiceModel model = new SQLCalculationServiceModel(connection, query);
            // The result is discarded. Running the query here makes a bad connection or query
            // throw before any service is returned.
            pluginServiceProviderHost.GetPluginServiceProvider<SQLServiceProvider>().GetSQLProvider(connection).ExecuteSQLQuery(query);
            return new List<CalculationService>{GetCalculationService(model)};
        }
    }
}
