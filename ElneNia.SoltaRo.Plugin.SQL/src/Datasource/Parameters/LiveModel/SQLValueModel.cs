/*
 * Holds a SQL-backed parameter value made of a connection name and query text. Its items are the
 * first-column values the query returns, fetched through the host's SQLServiceProvider. Parameter
 * references in the query are resolved in place before use. The value converts to
 * SaveSQLValueModel for storage and to a "SQL|connection####query" export string, and ParseImport
 * reads a connection####query text back.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using System;
using System.Threading.Tasks;
using System.Collections.Generic;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;
using ElneNia.SoltaRo.Plugin.SQL.Datasource.Parameters.SaveModel;
using System.Linq;
using ElneNia.SoltaRo.Plugin.SQL.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Application;
using System.Data;
using ElneNia.SoltaRo.Plugin.Common.Application.Datasource.Parameters.LiveModel;

namespace ElneNia.SoltaRo.Plugin.SQL.Datasource.Parameters.LiveModel
{
    public class SQLValueModel : BaseParameterValueModel
    {
        /// <summary>
        /// Export prefix. SQLFactoryProvider.ImportParameterValue also compares the import type
        /// against it.
        /// </summary>
        public const string PARSEID = "SQL";
        public string Connection { get; set; }
        public string SQLQuery { get; set; }

        public SQLValueModel(string connection, string sqlQuery)
        {
            Connection = connection;
            SQLQuery = sqlQuery;
        }

        public SQLValueModel(SaveSQLValueModel saveModel) :this(saveModel.Connection, saveModel.SQLQuery)
        {
        }

        public override async Task ResolveParameterReferences(IPluginServiceProviderHostRw pluginServiceProviderHost, List<IParameterValue> jobParameters)
        {
            // Overwrites SQLQuery with the resolved text, so the model itself changes. Clone it
            // first to keep the unresolved query.
            SQLQuery = await ResolveParameterReferencesRegex(pluginServiceProviderHost, SQLQuery, jobParameters);
        }

        public override bool ContainsParameterReferences()=>
            ContainsParameterReferencesRegex(SQLQuery);

        public override Task<List<string>> GetItems(IPluginServiceProviderHostRw pluginServiceProviderHost)
        {
            // Runs synchronously despite the Task return type. An unknown connection name throws
            // from GetSQLProvider.
            DataTable results = pluginServiceProviderHost.GetPluginServiceProvider<SQLServiceProvider>().GetSQLProvider(Connection).ExecuteSQLQuery(SQLQuery);
            if (results.Columns.Count < 1)
                return Task.FromResult(new List<string>());
            List<string> values = new List<string>();
            foreach (DataRow row in results.Rows)
                values.Add(row[0]?.ToString());
            return Task.FromResult(values);
        } 

        protected override Task<string> GetDescriptionInternal(IPluginServiceProviderHostRw pluginServiceProviderHost)
        {
            return Task.FromResult(SQLQuery);
        }

        public override Task<List<string>> GetDisplayItems(IPluginServiceProviderHostRw pluginServiceProviderHost)
        {
            return GetItems(pluginServiceProviderHost);
        }

        public override Task<string> GetExportString(IPluginServiceProviderHostRw pluginServiceProviderHost)
        {
            // Connection and query are joined by "####": connection Main and query "select 1" give
            // "SQL|Main####select 1".
            return Task.FromResult($"{PARSEID}|{Connection}####{SQLQuery}");
        }

        public override IParameterValueModel Clone()
        {
            return new SQLValueModel(Connection, SQLQuery);
        }

        public override ISaveParameterValueModel GetSaveModel()
        {
            return new SaveSQLValueModel()
            {
                Connection = Connection,
                SQLQuery = SQLQuery
            };
        }

        public static IParameterValueModel ParseImport(string value)
        {
            // Splits at the first "####", so "Main####select 1" yields connection Main and query
            // "select 1". The marker may therefore occur in the query but not in the connection.
            // Text without the marker becomes a NoneValueModel.
            int index = value.IndexOf("####");
            if (index == -1)
                return new NoneValueModel();
            else
                return new SQLValueModel(value.Substring(0, index), value.Substring(index + 4));
        }
    }
}
