/*
 * Shapes a data query response as rows of headers and values, plus point-of-view names and column
 * header lists.
 */
using Newtonsoft.Json;
using ElneNia.Utils.Static.LinqExtensions.Net6;

namespace ElneNia.SoltaRo.Plugin.Oracle.Services.API.Model.GetData;

public class GetDataResponse
{
    [JsonProperty("rows")]
    public List<Row> Rows { get; set; }
    [JsonProperty("pov")]
    public List<string> Pov { get; set; }
    [JsonProperty("columns")]
    public List<List<string>> Columns { get; set; }
}

public class Row
{
    [JsonProperty("headers")]
    public List<string> Headers { get; set; }
    [JsonProperty("data")]
    public List<object> Data { get; set; }
    
    [JsonIgnore]
    public string Key { get; private set; }
    
    public void SetKey()
    {
        // Key is null until SetKey runs; headers ["Jan", "Actual"] give "jan|actual", and
        // JsonIgnore keeps Key out of serialization.
        Key = Headers.ToDelimitedList("|").ToLower();
    }
}
