using Newtonsoft.Json;
using ElneNia.Toolkit.Utils;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ElneNia.TM1.REST.Server.RESTUtils.CellSetParser
{
    /// <summary>
    /// Root element of a TM1 cellset JSON.
    /// </summary>
    public class CellSetJsonRoot
    {
        /// <summary>
        /// Reads the elements of the <see cref="CellSetJsonRoot"/>.
        /// </summary>
        /// <param name="json"></param>
        public CellSetJsonRoot(string json)
        {
            // The reader walks the whole document as a forward-only token stream, so each nested
            // parser must leave it positioned on the closing token of the part it consumed.
            using (JsonTextReader reader = new JsonTextReader(new StringReader(json)))
            {
                while (reader.Read())
                {
                    // Only the root object's end should stop here, because the nested parsers
                    // consume their own EndObject tokens before control returns to this loop.
                    if (reader.TokenType == JsonToken.EndObject)
                    {
                        break;
                    }

                    if (reader.TokenType == JsonToken.PropertyName)
                    {
                        string currToken = reader.Value?.ToString();

                        if (currToken == "ID")
                        {
                            this.ID = reader.ReadAsString();
                        }

                        if (currToken == "Axes")
                        {
                            // Axes and Cells remain null when the JSON omits them, so callers must
                            // allow for a missing list.
                            this.Axises = JsonAxis.ParseArray(reader).ToList();
                        }

                        if (currToken == "Cells")
                        {
                            this.Cells = JsonCell.ParseArray(reader).ToList();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// ID returned by the TM1 REST server.
        /// </summary>
        public string ID { get; }
        /// <summary>
        /// Axises returned by the TM1 REST server.
        /// </summary>
        public List<JsonAxis> Axises { get; }
        /// <summary>
        /// Cells returned by the TM1 REST server.
        /// </summary>
        public List<JsonCell> Cells { get; }
    }
    /// <summary>
    /// Axis represented as a JSON.
    /// </summary>
    public class JsonAxis
    {
        /// <summary>
        /// Creates a <see cref="JsonAxis"/> from a json.
        /// </summary>
        /// <param name="reader"><see cref="JsonTextReader"/> to read from.</param>
        /// <returns>An IEnumerable of <see cref="JsonAxis"/>.</returns>
        public static IEnumerable<JsonAxis> ParseArray(JsonTextReader reader)
        {
            // This expects the reader to sit on the property name, so the first Read lands on
            // StartArray, which is skipped. It stops at the array's EndArray, leaving the outer
            // loop to continue with the next property.
            while (reader.Read())
            {

                if (reader.TokenType == JsonToken.StartArray)
                {
                    continue;
                }
                if (reader.TokenType == JsonToken.EndArray)
                {
                    break;
                }
                if (reader.TokenType == JsonToken.StartObject)
                {
                    // The enumeration is lazy, so the reader only advances when the caller
                    // enumerates. The callers force this at once with ToList, before reading the
                    // next token.
                    yield return new JsonAxis(reader);
                }
            }
        }
        /// <summary>
        /// Current private constructor.
        /// </summary>
        /// <param name="reader"></param>
        private JsonAxis(JsonTextReader reader)
        {
            // Each nested parser consumes its own EndObject, so the EndObject that stops this loop
            // belongs to this axis object.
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
                        // A JSON null or a missing value becomes 0, so an absent ordinal cannot be
                        // told apart from the first axis.
                        this.Ordinal = reader.ReadAsInt32() ?? 0;
                    }

                    if (currToken == "Cardinality")
                    {
                        this.Cardinality = reader.ReadAsInt32() ?? 0;
                    }

                    if (currToken == "Hierarchies")
                    {
                        this.Hierarchies = JsonHierarchy.ParseArray(reader).ToList();
                    }

                    if (currToken == "Tuples")
                    {
                        this.Tuples = JsonTuple.ParseArray(reader).ToList();
                    }
                }
            }
        }
        /// <summary>
        /// Converts a <see cref="JsonAxis"/> to its legal version (<see cref="Axis"/>).
        /// </summary>
        /// <param name="connection"><see cref="RESTConnection"/> from which the cellset comes.</param>
        /// <returns>A <see cref="Axis"/>.</returns>
        public Axis GetAxis(RESTConnection connection)
        {
            // This throws if the axis JSON had no Hierarchies or Tuples, because both lists stay
            // null in that case.
            List<string> hierarchies = Hierarchies
                .Select(y => y.UniqueName)
                .ToList();

            List<CellsetTuple> tuples = Tuples
                .Select(y => y.GetCellsetTuple(connection))
                .ToList();

            return new Axis(connection, Ordinal, Cardinality, hierarchies, tuples);
        }

        /// <summary>
        /// Ordinal of the axis. 0 (columns) and 1 (rows) are the only possible values.
        /// </summary>
        public int Ordinal { get; }

        /// <summary>
        /// Cardinality of the axis.
        /// </summary>
        public int Cardinality { get; }
        /// <summary>
        /// Hierachies corresponding to a given axis.
        /// </summary>
        public List<JsonHierarchy> Hierarchies { get; }
        /// <summary>
        /// Tuples corresponding to a given axis.
        /// </summary>
        public List<JsonTuple> Tuples { get; }
    }
    /// <summary>
    /// Representation of a cell as a JSON.
    /// </summary>
    public class JsonCell
    {
        /// <summary>
        /// Creates a <see cref="JsonCell"/> from a json.
        /// </summary>
        /// <param name="reader"><see cref="JsonTextReader"/> to read from.</param>
        /// <returns></returns>
        public static IEnumerable<JsonCell> ParseArray(JsonTextReader reader)
        {
            while (reader.Read())
            {

                if (reader.TokenType == JsonToken.StartArray)
                {
                    continue;
                }
                if (reader.TokenType == JsonToken.EndArray)
                {
                    break;
                }
                if (reader.TokenType == JsonToken.StartObject)
                {
                    yield return new JsonCell(reader);
                }
            }
        }
        /// <summary>
        /// Current private constructor.
        /// </summary>
        /// <param name="reader"><see cref="JsonTextReader"/> to read from.</param>
        private JsonCell(JsonTextReader reader)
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

                    if (currToken == "Value")
                    {
                        // The token type of Value varies between number, string and null, so a
                        // plain Read keeps what the reader produced; a whole number becomes a double,
                        // as in the tree parser.
                        reader.Read(); // read next token for value since we don't know what it is

                        this.Value = reader.TokenType == JsonToken.Integer ? Convert.ToDouble(reader.Value) : reader.Value;
                    }

                    if (currToken == "Status")
                    {
                        this.Status = reader.ReadAsString();
                    }

                    if (currToken == "Ordinal")
                    {
                        this.Ordinal = reader.ReadAsInt32() ?? 0;

                    }

                    if (currToken == "Updateable")
                    {
                        this.Updateable = reader.ReadAsInt32() ?? 0;
                    }

                    if (currToken == "Consolidated")
                    {
                        this.Consolidated = reader.ReadAsBoolean() ?? false;
                    }

                    if (currToken == "RuleDerived")
                    {
                        this.RuleDerived = reader.ReadAsBoolean() ?? false;
                    }

                    if (currToken == "Members")
                    {
                        this.Members = JsonMember.ParseArray(reader).ToList();
                    }
                }
            }
        }
        /// <summary>
        /// Converts a <see cref="JsonCell"/> to its legal version (<see cref="Cell"/>).
        /// </summary>
        /// <param name="connection"><see cref="RESTConnection"/> from which the cellset comes.</param>
        /// <param name="requestContent"><see cref="RESTCellsetRequestSettings"/> used to optimize the request.</param>
        /// <returns>A <see cref="Cell"/>.</returns>
        internal Cell GetCell(RESTConnection connection, RESTCellsetRequestSettings requestContent)
        {
            // Only the exact string "Error" marks a failed cell. Any other status, including null,
            // counts as not an error.
            bool isError = this.Status == "Error";

            // Members may be absent when the request did not select them, in which case the cell
            // gets a null list.
            var members = Members?
                .Select(x => x.GetMember())?
                .ToList();

            // The status flags are copied only when the request asked for them. Otherwise they
            // stay null, so the parsed defaults of 0 or false never pass for real server values.
            bool isUpdateable = requestContent.Options?.UpdateableStatus ?? false;
            bool isConsolidated = requestContent.Options?.ConsolidatedStatus ?? false;
            bool isRuleDerived = requestContent.Options?.RuleDerivedStatus ?? false;

            return new Cell(connection, this.Ordinal, this.Value, members, isError)
            {
                Updateable = isUpdateable ? (CellUpdateableStatus?)this.Updateable : null,
                IsConsolidated = isConsolidated ? (bool?)this.Consolidated : null,
                IsRuleDerived = isRuleDerived ? (bool?)this.RuleDerived : null
            };
        }

        /// <summary>
        /// Value of a <see cref="JsonCell"/>.
        /// </summary>
        public object Value { get; }
        /// <summary>
        /// Status of a <see cref="JsonCell"/> (Error or OK).
        /// </summary>
        public string Status { get; }
        /// <summary>
        /// Ordinal of a <see cref="JsonCell"/>.
        /// </summary>
        public int Ordinal { get; }
        /// <summary>
        /// Updateable status of a <see cref="JsonCell"/>. 0 - No; 1 - Yes (writable); 2 - Rule (TI) Derived; 3 - Virtual Leaf; 4 - Leaf in Rule-Derived Sliceset (Top-Level); -10 - Unknown.
        /// </summary>
        public int Updateable { get; }
        /// <summary>
        /// Is true for consolidated cells.
        /// </summary>
        public bool Consolidated { get; }
        /// <summary>
        /// Is true for cells with rule-derived values.
        /// </summary>
        public bool RuleDerived { get; }
        /// <summary>
        /// List of all the members a <see cref="JsonCell"/> is composed by.
        /// </summary>
        public List<JsonMember> Members { get; }
    }

    /// <summary>
    /// JSON representation of an member.
    /// </summary>
    public class JsonElement
    {
        /// <summary>
        /// Creates a <see cref="JsonElement"/> from a json.
        /// </summary>
        /// <param name="reader"></param>
        public JsonElement(JsonTextReader reader)
        {
            while (reader.Read())
            {
                // A Null token also ends the loop, so an element property that is JSON null leaves
                // all fields at their defaults.
                if (reader.TokenType == JsonToken.EndObject || reader.TokenType == JsonToken.Null)
                {
                    break;
                }

                if (reader.TokenType == JsonToken.PropertyName)
                {
                    string currToken = reader.Value?.ToString();


                    if (currToken == "Name")
                    {
                        this.Name = reader.ReadAsString();
                    }

                    if (currToken == "UniqueName")
                    {
                        this.UniqueName = reader.ReadAsString();
                    }

                    if (currToken == "Type")
                    {
                        this.Type = reader.ReadAsString();

                        // TryParse is case sensitive here, so a type string that does not match an
                        // ElementType name leaves TypeEnum at its default value.
                        if (Enum.TryParse(this.Type, out ElementType t))
                        {
                            this.TypeEnum = t;
                        }
                    }

                    if (currToken == "Level")
                    {
                        this.Level = reader.ReadAsInt32() ?? 0;
                    }

                    if (currToken == "Index")
                    {
                        this.Index = reader.ReadAsInt32() ?? 0;
                    }

                    if (currToken == "Attributes")
                    {
                        // Attribute values are read as strings. Repeated keys that the comparer
                        // treats as equal overwrite each other, so the last one wins.
                        while (reader.Read())
                        {
                            if (reader.TokenType == JsonToken.StartObject)
                            {
                                continue;
                            }

                            // This EndObject closes the Attributes object, so the element's own
                            // loop keeps reading after it.
                            if (reader.TokenType == JsonToken.EndObject)
                            {
                                break;
                            }

                            if (reader.TokenType == JsonToken.PropertyName)
                            {
                                string attributeKey = reader.Value?.ToString();
                                string attributeValue = reader.ReadAsString();

                                this.Attributes[attributeKey] = attributeValue;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Converts a <see cref="JsonElement"/> to its legal version (<see cref="Element"/>).
        /// </summary>
        /// <returns>A <see cref="Element"/>.</returns>
        public Element GetElement()
        {
            // The copy keeps the keys but not the comparer, so lookups on the Element become case
            // and space sensitive.
            return new Element(Name, Index, Level, TypeEnum, UniqueName, Attributes.ToDictionary(x => x.Key, x => x.Value));
        }

        /// <summary>
        /// Name of the <see cref="Element"/>.
        /// </summary>
        public string Name { get; }
        /// <summary>
        /// Unique name of the <see cref="Element"/>.
        /// </summary>
        public string UniqueName { get; }
        /// <summary>
        /// Type of the <see cref="Element"/>. TM1 can throw a number of types to us. To see which one of them are used in the library please see <see cref="Element"/>.
        /// </summary>
        public string Type { get; }
        /// <summary>
        /// Level of the <see cref="Element"/>.
        /// </summary>
        public int Level { get; }
        /// <summary>
        /// Index of the <see cref="Element"/>.
        /// </summary>
        public int Index { get; }
        /// <summary>
        /// Type of the <see cref="Element"/> (<see cref="ElementType"/>).
        /// </summary>
        public ElementType TypeEnum { get; }
        /// <summary>
        /// Attributes of the <see cref="Element"/>.
        /// </summary>
        public Dictionary<string, object> Attributes { get; } = new Dictionary<string, object>(comparer: new CaseAndSpaceInsensitiveComparer());
    }
}
