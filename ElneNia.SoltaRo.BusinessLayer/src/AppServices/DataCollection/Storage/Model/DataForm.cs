/*
 * Serializable form description holding a form name and its column names, both written to JSON.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage.Model
{
    public class DataForm
    {
        [JsonProperty]
        public string FormName { get; set; } = null!;

        [JsonProperty]
        public List<string> Columns { get; set; } = null!;
    }
}
