using Newtonsoft.Json;
using ElneNia.Utils.Static.LinqExtensions.Net6;

namespace ElneNia.SoltaRo.Plugin.Oracle.Services.ReportParser.Query
{
    /// <summary>
    /// One axis position: a list of member lists plus the values retrieved for it.
    /// </summary>
    public class OracleGridAxisEntry
    {
        //This key is set automatically when the query is built
        [JsonIgnore]
        public string Key { get; private set; }

        //Set for serialized data only
        public void SetKey()
        {
            // Key is the members joined with "#" inside each list and "|" between lists,
            // lower-cased, so matching ignores case; for example [["Jan"],["Actual"]] gives
            // "jan|actual".
            Key = Members.Select(x => x.ToDelimitedList("#")).ToDelimitedList("|").ToLower();
        }

        /// <summary>
        /// Dimension name list
        /// </summary>
        public List<string> Dimensions { get; set; } = new List<string>();


        /// <summary>
        /// Member matrix (dimensions x members)
        /// </summary>
        public List<List<string>> Members { get; set; } = new List<List<string>>();

        /// <summary>
        /// Values
        /// </summary>
        [JsonIgnore]
        public List<object> Values { get; set; } = new List<object>();
    }
}
