using Newtonsoft.Json;
using System.Collections.Generic;
using System.Linq;

namespace ElneNia.TM1.REST.Server.RESTUtils.CellSetParser
{
    /// <summary>
    /// Tuple of an axis as read from a cellset JSON.
    /// </summary>
    public class JsonTuple
    {
        /// <summary>
        /// Reads an array of tuples; the reader sits on the property name and stops on the array's end.
        /// </summary>
        public static IEnumerable<JsonTuple> ParseArray(JsonTextReader reader)
        {
            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.StartArray)
                {
                    continue;
                }
                if (reader.TokenType == JsonToken.EndArray || reader.TokenType == JsonToken.Null)
                {
                    break;
                }
                if (reader.TokenType == JsonToken.StartObject)
                {
                    yield return new JsonTuple(reader);
                }
            }
        }

        private JsonTuple(JsonTextReader reader)
        {
            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.EndObject)
                {
                    break;
                }
                if (reader.TokenType == JsonToken.PropertyName)
                {
                    string currToken = reader.Value?.ToString();
                    if (currToken == "Ordinal")
                    {
                        this.Ordinal = reader.ReadAsInt32() ?? 0;
                    }
                    else if (currToken == "Members")
                    {
                        this.Members = JsonMember.ParseArray(reader).ToList();
                    }
                    else
                    {
                        reader.Read();
                        reader.Skip();
                    }
                }
            }
        }

        /// <summary>
        /// Converts a <see cref="JsonTuple"/> to its legal version (<see cref="CellsetTuple"/>).
        /// </summary>
        public CellsetTuple GetCellsetTuple(RESTConnection connection)
        {
            var members = Members?.Select(m => m.GetCellsetTupleMember(connection)).ToList() ?? new List<CellsetTupleMember>(0);
            return new CellsetTuple(connection, Ordinal, members);
        }

        /// <summary>
        /// Ordinal of the tuple on its axis.
        /// </summary>
        public int Ordinal { get; }

        /// <summary>
        /// Members of the tuple, one a hierarchy of the axis.
        /// </summary>
        public List<JsonMember> Members { get; }
    }
}
