/*
 * Describes the "sql" calculation service. The attribute registers its id, label, help text and
 * the Connection and Query arguments, and the model carries those two strings from resolving to
 * calculating.
 */
using System;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Calculation.CalcService;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using System.Reflection;

namespace ElneNia.SoltaRo.Plugin.SQL.Datasource.Calculation.CalcService
{
    [CalculationService("sql","Sql Lookup", "Executes a Sql Query and attempts to look and find a match in that database with the current column value; returned values will be concatenated.","Column Value","Comma-Separated Values from a Sql query",new string[]{"Connection","Query"})]
    public class SQLCalculationServiceModel : ISerializableCalculationService, ISerializableType
    {
        // This is evaluated in the static initializer, so it is this class's own type and
        // SerializedName yields its full name.
        private static Type _type = MethodInfo.GetCurrentMethod().DeclaringType;

        public string SerializedName => _type.FullName;

        public string Connection {get;set;} = "";
        public string Query {get;set;} = "";
        public SQLCalculationServiceModel(string connection, string query)
        {
            Connection = connection;
            Query = query;
        }
        // Leaves both properties at their empty-string defaults.
        public SQLCalculationServiceModel()
        {
        }
    }
}
