/*
 * Sends an MDX query as a JSON POST to create a cellset and turns the reply into a Cellset of axes
 * and cells. ParseToRequestBody must run first: it builds the query and body and records the
 * server version that ParseResponse later compares against. ParseResponse checks ValidateTask,
 * parses the JSON, and builds nested axis, tuple, member and cell objects. For servers older than
 * a set version, GenerateCellMembers then fills each cell's members from the axes. Parsing runs
 * once, and its result or the exception it caught stays cached until ClearResponseParsedCache
 * resets the flag.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using ElneNia.Toolkit.Utils;
using Newtonsoft.Json.Linq;

#endregion

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    /// <summary>
    /// RequestContent must be assigned before ParseToRequestBody, and ParseToRequestBody must run
    /// before ParseResponse, since both read state that only these steps set.
    /// </summary>
    internal class CellsetCellsOnlyCreatePostTask : RESTPostTaskBase, IResponseParseable<Cellset>, IHasResponseParseException, IRequestParseable<RESTCellsetRequestSettings>
    {
        /// <summary>
        /// Null until ValidateTask first sees a ResponseMessage; from then on it holds whether that
        /// status was 201 Created and is not recomputed.
        /// </summary>
        private bool? _responseCodeIsSuccess = null;
        /// <summary>
        /// Copied from RequestContent in ParseToRequestBody. If ParseResponse runs before that, the
        /// version comparison throws on null, and the exception ends up in ResponseParseException.
        /// </summary>
        private Version _currentServerVersion = null;

        /// <summary>
        /// Supplies the server version, the endpoint query, the MDX text and the optional status
        /// flags that decide which cell properties are filled.
        /// </summary>
        public RESTCellsetRequestSettings RequestContent { get; set; }

        /// <summary>
        /// Generate the value based on the properties of the request settings.
        /// </summary>
        public void ParseToRequestBody()
        {
            // Captured here because ParseResponse decides from it whether cell members must be
            // rebuilt from the axes.
            _currentServerVersion = RequestContent.ServerVersion;
            RESTQuery = RequestContent.GetCellsOnlyRESTEndpointQuery();
            // A blank or whitespace-only MDX sends an empty JSON object. Otherwise the text is
            // escaped with RESTTools.ToJsonString before being placed in the MDX property, so
            // quotes in the query do not break the JSON.
            RequestBody = new StringContent((String.IsNullOrWhiteSpace(RequestContent.MdxQuery) ? "{}" : "{\"MDX\":\"" + RESTTools.ToJsonString(RequestContent.MdxQuery, false) + "\"}"));
            RequestBody.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }

        #region IRequestParseable members

        public string RequestParsedContent { get; private set; }

        public bool RequestParsingIsComplete { get; private set; }

        /// <summary>
        /// Information related to any exceptions encountered during the parsing process.
        /// </summary>
        public Exception RequestParseException { get; private set; }

        /// <summary>
        /// Resets only the flag and the cached text; RequestParseException is left as it was.
        /// </summary>
        public void ClearRequestParsedCache()
        {
            RequestParsingIsComplete = false;
            RequestParsedContent = null;
        }

        #endregion

        #region IResponseParsable members

        /// <summary>
        /// Response content, parsed as the property defined on this interface.
        /// </summary>
        public Cellset ParsedResponseValue { get; private set; }

        /// <summary>
        /// Set at the end of every ParseResponse call, whether it succeeded, failed or was skipped
        /// by ValidateTask.
        /// </summary>
        public bool ResponseParsingIsComplete { get; private set; }

        /// <summary>
        /// Information related to any exceptions encountered during the parsing process.
        /// </summary>
        public Exception ResponseParseException { get; private set; }

        /// <summary>
        /// Parse the response content and assign its converted value to the ParsedResponseValue property.
        /// </summary>
        public void ParseResponse()
        {
            // Once parsing is complete, later calls return at once and leave ParsedResponseValue
            // and ResponseParseException unchanged.
            if (!ResponseParsingIsComplete)
            {
                // Cleared first so a failed or rejected parse leaves null rather than an earlier
                // Cellset.
                ParsedResponseValue = null;
                try
                {
                    // If the response is incomplete or not 201 Created, nothing is parsed,
                    // ParsedResponseValue stays null and no exception is recorded.
                    if (ValidateTask())
                    {
                        var document = JObject.Parse(ResponseContent);

                        // Missing axis and tuple numbers default to 0, while a tuple member
                        // missing DisplayInfo or DisplayInfoAbove gets -1. Element attributes go
                        // into a dictionary using CaseAndSpaceInsensitiveComparer, which is empty
                        // when the JSON has none.
                        string id = (string)document["ID"];

                        // Unlike Tuples and Members, Hierarchies is read without a null check. An
                        // axis without Hierarchies throws here, and the whole parse fails; a member
                        // without Element keeps a null element.
                        var axes = (document["Axes"] != null && document["Axes"].HasValues ? 
                        document["Axes"].Children().Select(a =>
                        new Axis(Connection, 
                                 PrimitiveConversion.ToIntValue(a["Ordinal"], default(Int32)),
                                 PrimitiveConversion.ToIntValue(a["Cardinality"], default(Int32)),
                            (a["Hierarchies"].HasValues ? a["Hierarchies"].Children().Select(h => StringConversion.ToStringValue(h["UniqueName"], null)).ToList() : new List<string>(0)),
                          ((a["Tuples"] != null && a["Tuples"].HasValues) ? 
                            a["Tuples"].Children().Select(t => 
                            new CellsetTuple(Connection, PrimitiveConversion.ToIntValue(t["Ordinal"], default(Int32)),
                             ((t["Members"] != null && t["Members"].HasValues) ? 
                                t["Members"].Children().Select(m => 
                                new CellsetTupleMember(Connection, StringConversion.ToStringValue(m["Name"], null), StringConversion.ToStringValue(m["UniqueName"], null), PrimitiveConversion.ToIntValue(m["Ordinal"], default(Int32)), EnumConversion.ToMemberType(m["Type"]), (m["DisplayInfo"] != null ? PrimitiveConversion.ToIntValue(m["DisplayInfo"], default(Int32)) : -1), (m["DisplayInfoAbove"] != null ? PrimitiveConversion.ToIntValue(m["DisplayInfoAbove"], default(Int32)) : -1),
                                        (
                                            (m["Element"] != null && m["Element"].HasValues ? 
                                                new Element(StringConversion.ToStringValue(m["Element"]["Name"], null), PrimitiveConversion.ToIntValue(m["Element"]["Index"], default(Int32)), PrimitiveConversion.ToIntValue(m["Element"]["Level"], default(Int32)), EnumConversion.ToElementType(m["Element"]["Type"]), StringConversion.ToStringValue(m["Element"]["UniqueName"], null), 
                                                  ((m["Element"]["Attributes"] != null && m["Element"]["Attributes"].HasValues) ? new Dictionary<string, object>(m["Element"]["Attributes"].ToObject<Dictionary<string, object>>(), new CaseAndSpaceInsensitiveComparer()) : new Dictionary<string, object>(0, new CaseAndSpaceInsensitiveComparer())),
                                                  null) : null)
                                        ))).ToList() : new List<CellsetTupleMember>(0))
                            )).ToList() : new List<CellsetTuple>(0))
                        )).ToList() : new List<Axis>(0));

                        // A numeric Value (JSON integer or float) becomes a double and anything
                        // else becomes a string; Value's type is read directly, so each cell must
                        // carry Value. The error flag is true only when Status is exactly "Error".
                        // Updateable, IsConsolidated and IsRuleDerived stay null unless Options
                        // exists, the matching option is on and the property is present.
                        var cells = (document["Cells"] != null && document["Cells"].HasValues ?
                            document["Cells"].Children().Select(c => 
                                new Cell(Connection, PrimitiveConversion.ToIntValue(c["Ordinal"], default(Int32)),
                                (c["Value"].Type == JTokenType.Integer || c["Value"].Type == JTokenType.Float ? (object)PrimitiveConversion.ToDoubleValue(c["Value"], 0) : StringConversion.ToStringValue(c["Value"], null)),
                                ((c["Members"] != null && c["Members"].HasValues) ?
                                    c["Members"].Children().Select(m =>
                                    (IMember)new Member(StringConversion.ToStringValue(m["Name"], null), StringConversion.ToStringValue(m["UniqueName"], null), PrimitiveConversion.ToIntValue(m["Ordinal"], default(Int32)), EnumConversion.ToMemberType(m["Type"]),
                                        (m["Element"] != null && m["Element"].HasValues ?
                                        new Element(StringConversion.ToStringValue(m["Element"]["Name"], null), PrimitiveConversion.ToIntValue(m["Element"]["Index"], default(Int32)), PrimitiveConversion.ToIntValue(m["Element"]["Level"], default(Int32)), EnumConversion.ToElementType(m["Element"]["Type"]), StringConversion.ToStringValue(m["Element"]["UniqueName"], null),
                                          ((m["Element"]["Attributes"] != null && m["Element"]["Attributes"].HasValues) ? new Dictionary<string, object>(m["Element"]["Attributes"].ToObject<Dictionary<string, object>>(), new CaseAndSpaceInsensitiveComparer()) : new Dictionary<string, object>(0, new CaseAndSpaceInsensitiveComparer())),
                                          null) : null))).ToList() : new List<IMember>(0)),
                                (c["Status"] != null ? StringConversion.ToStringValue(c["Status"], null) : null) == "Error")
                                { Updateable = (RequestContent.Options == null || !RequestContent.Options.UpdateableStatus || c["Updateable"] == null ? null : new CellUpdateableStatus?(EnumConversion.ToCellUpdateableStatus(c["Updateable"]))), IsConsolidated = (RequestContent.Options == null || !RequestContent.Options.ConsolidatedStatus || c["Consolidated"] == null ? null : new bool?(PrimitiveConversion.ToBoolValue(c["Consolidated"], default(bool)))), IsRuleDerived = (RequestContent.Options == null || !RequestContent.Options.RuleDerivedStatus || c["RuleDerived"] == null ? null : new bool?(PrimitiveConversion.ToBoolValue(c["RuleDerived"], default(bool)))) }
                            ).ToList() : new List<Cell>(0));

                        //Generate the Members property of the Cell entities if necessary
                        if (_currentServerVersion.CompareTo(RESTConstants.ProductVersion_TM1_10_2_2_FP7) < 0)
                            GenerateCellMembers(cells, axes);

                        // Built only after any member generation, so the Cellset holds cells whose
                        // Members already line up with the axes.
                        ParsedResponseValue = new Cellset(Connection, id, cells, axes);
                    }
                }
                catch (Exception e) { ResponseParseException = e; }
            }
            // Set outside the try, so a thrown exception still marks parsing as done.
            ResponseParsingIsComplete = true;
        }

        /// <summary>
        /// Success needs both a completed response and a 201 Created status; any other code, such
        /// as 200, fails validation.
        /// </summary>
        public override bool ValidateTask()
        {
            // The status is evaluated only once, on the first call that finds a ResponseMessage.
            if (!_responseCodeIsSuccess.HasValue && ResponseMessage != null)
                _responseCodeIsSuccess = (ResponseMessage.StatusCode == System.Net.HttpStatusCode.Created);
            return ResponseIsComplete && _responseCodeIsSuccess.GetValueOrDefault();
        }

        /// <summary>
        /// Clears all cached response values.
        /// </summary>
        public void ClearResponseParsedCache()
        {
            // ResponseParseException is not cleared here, so it can still hold the error from an
            // earlier parse.
            ResponseParsingIsComplete = false;
            ParsedResponseValue = null;
        }

        /// <summary>
        /// Cells are matched to tuples in order, with axis 0 varying fastest. With two axes of 3
        /// (axis 0) and 2 (axis 1) tuples, cell 4 has i = 1 and j = 1, so it gets the members of
        /// axes[1].Tuples[1] followed by those of axes[0].Tuples[1]. Zero or more than three axes
        /// throws, and so does having fewer cells than the product of the tuple counts;
        /// ParseResponse catches both.
        /// </summary>
        private void GenerateCellMembers(List<Cell> cells, List<Axis> axes)
        {
            //Generate the Members property of the input Cell entities
            if (axes.Count == 1)
            {
                // With one axis, cell n simply takes the members of tuple n.
                int cellIndex = 0;
                for (int i = 0; i < axes[0].TupleCount; i++)
                {
                    // The capacity comes from tuple 0's member count and is only a size hint;
                    // every tuple's own members are copied.
                    var innerMembers = new List<IMember>(axes[0].Tuples[0].Members.Count);
                    foreach (CellsetTupleMember member in axes[0].Tuples[i].Members)
                    {
                        innerMembers.Add(new Member(member.Name, member.UniqueName, member.Ordinal, member.Type, member.Element));
                    }
                    // This replaces any Members parsed from the cell JSON, and MemberKeys is set
                    // only on this path.
                    cells[cellIndex].Members = innerMembers;
                    cells[cellIndex].MemberKeys = innerMembers.Select(e => e.UniqueName).ToList();
                    cellIndex++;
                }
            }
            else if (axes.Count == 2)
            {
                // The outer loop walks axis 1 and the inner loop axis 0, so cellIndex equals i *
                // axes[0].TupleCount + j.
                int cellIndex = 0;
                for (int i = 0; i < axes[1].TupleCount; i++)
                {
                    // Built once per axis-1 tuple and reused for every axis-0 tuple in that row.
                    var innerMembers1 = new List<IMember>(axes[1].Tuples[0].Members.Count);
                    foreach (CellsetTupleMember member in axes[1].Tuples[i].Members)
                    {
                        innerMembers1.Add(new Member(member.Name, member.UniqueName, member.Ordinal, member.Type, member.Element));
                    }
                    // Member objects for axis 0 are rebuilt for every row instead of being shared
                    // across rows.
                    for (int j = 0; j < axes[0].TupleCount; j++)
                    {
                        var innerMembers2 = new List<IMember>(axes[0].Tuples[0].Members.Count);
                        foreach (CellsetTupleMember member in axes[0].Tuples[j].Members)
                        {
                            innerMembers2.Add(new Member(member.Name, member.UniqueName, member.Ordinal, member.Type, member.Element));
                        }

                        // Members go from the highest axis down to axis 0, matching the loop
                        // nesting.
                        var finalMembers = new List<IMember>(innerMembers1.Count + innerMembers2.Count);
                        finalMembers.AddRange(innerMembers1);
                        finalMembers.AddRange(innerMembers2);

                        // MemberKeys lists the UniqueName of each member in the same order as
                        // Members.
                        cells[cellIndex].Members = finalMembers;
                        cells[cellIndex].MemberKeys = finalMembers.Select(e => e.UniqueName).ToList();

                        cellIndex++;
                    }
                }
            }
            else if (axes.Count == 3)
            {
                // With three axes, cellIndex equals (i * axes[1].TupleCount + j) *
                // axes[0].TupleCount + k; for 2×2×2 tuples, i = 1, j = 0, k = 1 gives cell 5.
                int cellIndex = 0;
                for (int i = 0; i < axes[2].TupleCount; i++)
                {
                    var innerMembers1 = new List<IMember>(axes[2].Tuples[0].Members.Count);
                    foreach (CellsetTupleMember member in axes[2].Tuples[i].Members)
                    {
                        innerMembers1.Add(new Member(member.Name, member.UniqueName, member.Ordinal, member.Type, member.Element));
                    }
                    for (int j = 0; j < axes[1].TupleCount; j++)
                    {
                        var innerMembers2 = new List<IMember>(axes[1].Tuples[0].Members.Count);
                        foreach (CellsetTupleMember member in axes[1].Tuples[j].Members)
                        {
                            innerMembers2.Add(new Member(member.Name, member.UniqueName, member.Ordinal, member.Type, member.Element));
                        }
                        for (int k = 0; k < axes[0].TupleCount; k++)
                        {
                            var innerMembers3 = new List<IMember>(axes[0].Tuples[0].Members.Count);
                            foreach (CellsetTupleMember member in axes[0].Tuples[k].Members)
                            {
                                innerMembers3.Add(new Member(member.Name, member.UniqueName, member.Ordinal, member.Type, member.Element));
                            }

                            // The order is again axis 2, then axis 1, then axis 0.
                            var finalMembers = new List<IMember>(innerMembers1.Count + innerMembers2.Count + innerMembers3.Count);
                            finalMembers.AddRange(innerMembers1);
                            finalMembers.AddRange(innerMembers2);
                            finalMembers.AddRange(innerMembers3);

                            // Each cell gets its own finalMembers list, though the Member objects
                            // from innerMembers1 and innerMembers2 are shared by the cells they
                            // cover.
                            cells[cellIndex].Members = finalMembers;
                            cells[cellIndex].MemberKeys = finalMembers.Select(e => e.UniqueName).ToList();

                            cellIndex++;
                        }
                    }
                }
            }
            else throw new ArgumentOutOfRangeException(nameof(axes), "Unexpected number of axes encountered in cellset.");
        }
        #endregion IResponseParsable
    }

}
