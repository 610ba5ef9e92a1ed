using Newtonsoft.Json;
using System;
using System.Collections.Generic;

namespace ElneNia.TM1.REST.Server.RESTUtils.CellSetParser
{
    /// <summary>
    /// Member of a tuple or of a cell as read from a cellset JSON.
    /// </summary>
    public class JsonMember
    {
        /// <summary>
        /// Reads an array of members; the reader sits on the property name and stops on the array's end.
        /// </summary>
        public static IEnumerable<JsonMember> ParseArray(JsonTextReader reader)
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
                    yield return new JsonMember(reader);
                }
            }
        }

        private JsonMember(JsonTextReader reader)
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
                    switch (currToken)
                    {
                        case "Name":
                            this.Name = reader.ReadAsString();
                            break;
                        case "UniqueName":
                            this.UniqueName = reader.ReadAsString();
                            break;
                        case "Ordinal":
                            this.Ordinal = reader.ReadAsInt32() ?? 0;
                            break;
                        case "Type":
                            reader.Read();
                            // The type comes as a name or as the server's code; an unknown one stays Unknown.
                            if (reader.Value is string typeName)
                            {
                                this.Type = Enum.TryParse(typeName, true, out MemberType t) ? t : MemberType.Unknown;
                            }
                            else if (reader.Value != null)
                            {
                                this.Type = (MemberType)Convert.ToInt32(reader.Value);
                            }
                            break;
                        case "DisplayInfo":
                            this.DisplayInfo = reader.ReadAsInt32() ?? -1;
                            break;
                        case "DisplayInfoAbove":
                            this.DisplayInfoAbove = reader.ReadAsInt32() ?? -1;
                            break;
                        case "Element":
                            this.Element = new JsonElement(reader);
                            break;
                        default:
                            reader.Read();
                            reader.Skip();
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Converts a cell's <see cref="JsonMember"/> to a <see cref="Member"/>.
        /// </summary>
        public IMember GetMember()
        {
            return new Member(Name, UniqueName, Ordinal, Type, Element?.Name != null ? Element.GetElement() : null);
        }

        /// <summary>
        /// Converts a tuple's <see cref="JsonMember"/> to a <see cref="CellsetTupleMember"/>.
        /// </summary>
        public CellsetTupleMember GetCellsetTupleMember(RESTConnection connection)
        {
            return new CellsetTupleMember(connection, Name, UniqueName, Ordinal, Type, DisplayInfo, DisplayInfoAbove, Element?.Name != null ? Element.GetElement() : null);
        }

        public string Name { get; }
        public string UniqueName { get; }
        public int Ordinal { get; }
        public MemberType Type { get; }
        /// <summary>
        /// -1 when the JSON has no DisplayInfo, as in the non-streaming parse.
        /// </summary>
        public int DisplayInfo { get; } = -1;
        public int DisplayInfoAbove { get; } = -1;
        public JsonElement Element { get; }
    }
}
