using Newtonsoft.Json;
using System.Collections.Generic;

namespace ElneNia.TM1.REST.Server.RESTUtils.CellSetParser
{
    /// <summary>
    /// Hierarchy of an axis as read from a cellset JSON; only its unique name is kept.
    /// </summary>
    public class JsonHierarchy
    {
        /// <summary>
        /// Reads an array of hierarchies; the reader sits on the property name and stops on the array's end.
        /// </summary>
        public static IEnumerable<JsonHierarchy> ParseArray(JsonTextReader reader)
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
                    yield return new JsonHierarchy(reader);
                }
            }
        }

        private JsonHierarchy(JsonTextReader reader)
        {
            int depth = reader.Depth;
            while (reader.Read())
            {
                if (reader.TokenType == JsonToken.EndObject && reader.Depth == depth)
                {
                    break;
                }
                if (reader.TokenType == JsonToken.PropertyName && reader.Depth == depth + 1)
                {
                    string currToken = reader.Value?.ToString();
                    if (currToken == "Name")
                    {
                        this.Name = reader.ReadAsString();
                    }
                    else if (currToken == "UniqueName")
                    {
                        this.UniqueName = reader.ReadAsString();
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
        /// Name of the hierarchy.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Unique name of the hierarchy, e.g. "[Region].[Region]".
        /// </summary>
        public string UniqueName { get; }
    }
}
