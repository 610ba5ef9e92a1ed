using System.Collections.Generic;
using Newtonsoft.Json;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.API.Model
{
    /// <summary>
    /// A TI process as the TM1 REST API reads and writes it (Processes entity set).
    /// </summary>
    public class ProcessSerializationObject
    {
        public string Name { get; set; }
        [JsonProperty(NullValueHandling = NullValueHandling.Ignore)]
        public bool? HasSecurityAccess { get; set; }
        public string PrologProcedure { get; set; }
        public string MetadataProcedure { get; set; }
        public string DataProcedure { get; set; }
        public string EpilogProcedure { get; set; }
        public List<Parameter> Parameters { get; set; }
    }
}
