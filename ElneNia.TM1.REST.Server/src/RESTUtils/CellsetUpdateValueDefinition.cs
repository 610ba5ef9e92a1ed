using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    /// <summary>
    /// The request that writes one value to a range of cellset ordinals: posted to
    /// Cellsets('id')/tm1.Update with body {"BeginOrdinal","EndOrdinal","Value"}.
    /// </summary>
    internal class CellsetUpdateValueDefinition
    {
        public int BeginOrdinal { get; set; }

        public int EndOrdinal { get; set; }

        public object ValueToUpdate { get; set; }

        public string ChangeSetId { get; set; }

        public string RestAction => "tm1.Update";

        public string RestQueryParameters => CellsetUpdateValuesDefinition.ChangeSetQuery(ChangeSetId);

        public string RestRequestJson => new JObject
        {
            ["BeginOrdinal"] = BeginOrdinal,
            ["EndOrdinal"] = EndOrdinal,
            ["Value"] = JToken.FromObject(ValueToUpdate ?? "")
        }.ToString(Newtonsoft.Json.Formatting.None);
    }

    /// <summary>
    /// The request that writes values to several cellset ordinals at once: posted to
    /// Cellsets('id')/tm1.Update with body [{"Ordinal","Value"}, ...].
    /// </summary>
    internal class CellsetUpdateValuesDefinition
    {
        public List<Tuple<int, object>> ValuesToUpdate { get; set; }

        public string ChangeSetId { get; set; }

        public string RestAction => "tm1.Update";

        public string RestQueryParameters => ChangeSetQuery(ChangeSetId);

        public string RestRequestJson
        {
            get
            {
                var cells = new JArray();
                foreach (var update in ValuesToUpdate ?? new List<Tuple<int, object>>())
                {
                    cells.Add(new JObject { ["Ordinal"] = update.Item1, ["Value"] = JToken.FromObject(update.Item2 ?? "") });
                }
                return cells.ToString(Newtonsoft.Json.Formatting.None);
            }
        }

        /// <summary>
        /// The change set clusters the updates of one transaction; none gives no query.
        /// </summary>
        internal static string ChangeSetQuery(string changeSetId) =>
            string.IsNullOrEmpty(changeSetId) ? "" : "?!ChangeSet=" + Uri.EscapeDataString(changeSetId);
    }
}
