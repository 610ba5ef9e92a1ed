/*
 * Storage form of a SQL parameter value. GetValue packs the connection name and query as
 * "connection####query", and the string constructor splits them back.
 */
using System;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel; 
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.Plugin.SQL.Datasource.Parameters.SaveModel
{
    public class SaveSQLValueModel : ISaveParameterValueModel, ISerializableType
    {
        public string SerializedName => "SaveSQLValueModel";
        public string Connection { get; set; }
        public string SQLQuery { get; set; }

        public SaveSQLValueModel()
        {

        }

        public SaveSQLValueModel(string value)
        {
            int index = value.IndexOf("####");
            // Without the marker both properties stay null.
            if (index == -1)
                return;
            Connection = value.Substring(0, index);
            SQLQuery = value.Substring(index + 4);
        }

        /// <summary>
        /// A null part becomes empty here, so a model with nothing set packs to "####" and reads
        /// back as two empty strings.
        /// </summary>
        public string GetValue()=>
             Connection + "####" + SQLQuery;
    }
}
