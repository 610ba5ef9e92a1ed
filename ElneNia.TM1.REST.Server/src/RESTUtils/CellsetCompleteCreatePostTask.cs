/*
 * Turns an MDX cellset request into a JSON POST body and parses the server's JSON answer into a
 * Cellset. The answer is parsed either by building a full JObject tree or by the CellSetJsonRoot
 * streaming parser. For servers older than a configured version, each cell's members are rebuilt
 * from the axis tuples. The expected order of use is: set RequestContent, call ParseToRequestBody,
 * let the base class send the request, then call ParseResponse. ParseResponse runs once, caching
 * the result or any exception until ClearResponseParsedCache is called.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using ElneNia.Toolkit.Utils;
using ElneNia.TM1.REST.AdminHost;
using ElneNia.TM1.REST.Server.RESTUtils.CellSetParser;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    /// <summary>
    /// This class handles the processing of a complete cellset request against the API for TM1 REST, providing the ability to parse the data into strongly typed responses.
    /// </summary>
    internal class CellsetCompleteCreatePostTask : RESTPostTaskBase, IResponseParseable<Cellset>, IHasResponseParseException, IRequestParseable<RESTCellsetRequestSettings>
    {
        /// <summary>
        /// Cached result of the status check: null until ValidateTask first sees a response
        /// message, then true only for 201 Created. DebugSetResponseOK presets it to true.
        /// </summary>
        private Boolean? _responseCodeIsSuccess;
        /// <summary>
        /// Captured in ParseToRequestBody and read in ParseResponse. If ParseResponse runs before
        /// ParseToRequestBody, this is null, and the version comparison throws into
        /// ResponseParseException.
        /// </summary>
        private Version _currentServerVersion;

        /// <summary>
        /// FOR DEBUGGING PURPOSE ONLY
        /// </summary>
        internal void DebugSetResponseOK()
        {
            // Because the flag is already non-null, ValidateTask never reads the real status code.
            // ResponseIsComplete must still be true for parsing to run.
            _responseCodeIsSuccess = true;
        }
        #region IRequestParseable Members

        /// <summary>
        /// Must be set before ParseToRequestBody. ParseResponse and the streaming parser also read
        /// its Options.
        /// </summary>
        public RESTCellsetRequestSettings RequestContent { get; set; }

        public void ParseToRequestBody()
        {
            // The server version is captured here, so a later change to
            // RequestContent.ServerVersion does not affect how this response is parsed.
            this._currentServerVersion = RequestContent.ServerVersion;
            RESTQuery = RequestContent.GetCompleteRESTEndpointQuery();
            // A null, empty or whitespace-only MdxQuery sends the literal body {}. Otherwise the
            // MDX is escaped by RESTTools.ToJsonString and wrapped, so "SELECT ..." becomes
            // {"MDX":"SELECT ..."}.
            RequestBody = new StringContent(String.IsNullOrWhiteSpace(RequestContent.MdxQuery) ? "{}" : "{\"MDX\":\"" + RESTTools.ToJsonString(RequestContent.MdxQuery, false) + "\"}");
            RequestBody.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }

        #region IParseable Members

        public String RequestParsedContent { get; private set; }

        public Boolean RequestParsingIsComplete { get; private set; }

        public Exception RequestParseException { get; private set; }

        /// <summary>
        /// Only the parsed text and the completion flag are reset; RequestParseException keeps its
        /// value.
        /// </summary>
        public void ClearRequestParsedCache()
        {
            this.RequestParsingIsComplete = false;
            this.RequestParsedContent = null;
        }
        #endregion

        #endregion

        #region IResponseParseable Members

        public Cellset ParsedResponseValue { get; private set; }

        public Boolean ResponseParsingIsComplete { get; private set; }

        public Exception ResponseParseException { get; private set; }

        /// <summary>
        /// Parses the response content into a <see cref="ParsedResponseValue"/> result.
        /// 
        /// If an <see cref="Exception"/> occurs, it will be cast to the <see cref="ResponseParseException"/>.
        /// </summary>
        public void ParseResponse()
        {
            // A second call does nothing until ClearResponseParsedCache resets the flag, so the
            // work runs once per response.
            if (this.ResponseParsingIsComplete == false)
            {
                this.ParsedResponseValue = null;
                try
                {
                    // When validation fails, ParsedResponseValue stays null and no exception is
                    // recorded. The caller can tell this case apart only by checking the result
                    // for null.
                    if (ValidateTask())
                    {
                        String cellsetID;
                        List<Cell> cells;
                        List<Axis> axes;
                        // The streaming parser is the default. It is used when Options is null or
                        // UseStreamingParser is null or true; only an explicit false selects the
                        // JObject parser.
                        if (!(RequestContent.Options?.UseStreamingParser ?? true))
                        {
                            (cellsetID, cells, axes) = ParseJsonResponseObject(ResponseContent);
                        }
                        else
                        {
                            (cellsetID, cells, axes) = ParseJsonResponseStreaming(ResponseContent);
                        }

                        // For servers below RESTConstants.ProductVersion_TM1_10_2_2_FP7, the
                        // Members and MemberKeys of every cell are overwritten from the axis
                        // tuples. This happens after either parser has run.
                        if (_currentServerVersion.CompareTo(RESTConstants.ProductVersion_TM1_10_2_2_FP7) < 0)
                        {
                            GenerateCellMembers(cells, axes);
                        }

                        this.ParsedResponseValue = new Cellset(this.Connection, cellsetID, cells, axes);
                    }
                }
                catch (Exception ex)
                {
                    // The exception is stored rather than rethrown. The completion flag below is
                    // still set, so callers must check ResponseParseException.
                    this.ResponseParseException = ex;
                }
            }
            // This is set even after a failed validation or an exception, so a later call will not
            // retry without a cache clear.
            this.ResponseParsingIsComplete = true;
        }

        private (String cellsetID, List<Cell> cells, List<Axis> axes) ParseJsonResponseObject(String responseContent)
        {
            // The whole response is loaded into one in-memory JSON tree, unlike the streaming
            // path.
            JObject rss = JObject.Parse(responseContent);
            String cellsetID = (String)rss["ID"];
            List<Axis> axes;
            List<Cell> cells;
            // The Axes property is read without a null check, so it must be present. An empty
            // array yields an empty axis list, which GenerateCellMembers rejects.
            if (rss["Axes"].HasValues)
            {
                var queryRssAxes = rss["Axes"].Children();

                axes = new List<Axis>(queryRssAxes.Count());
                foreach (JToken queryRssAxis in queryRssAxes)
                {
                    List<String> hierarchies;
                    if (queryRssAxis["Hierarchies"].HasValues)
                    {
                        var queryRssAxisHierarchies = queryRssAxis["Hierarchies"].Children();

                        hierarchies = new List<String>(queryRssAxisHierarchies.Count());
                        foreach (JToken queryRssAxisHierarchy in queryRssAxisHierarchies)
                        {
                            // Hierarchy unique names are kept in response order, one per entry of
                            // the Hierarchies array.
                            hierarchies.Add(StringConversion.ToStringValue(queryRssAxisHierarchy["UniqueName"]));
                        }
                    }
                    else
                    {
                        hierarchies = new List<String>(0);
                    }
                    List<CellsetTuple> axisTuples;
                    // A missing, null or empty Tuples property gives the axis an empty tuple list.
                    if (queryRssAxis["Tuples"]?.HasValues ?? false)
                    {
                        var queryRssAxisTuples = queryRssAxis["Tuples"].Children();

                        axisTuples = new List<CellsetTuple>(queryRssAxisTuples.Count());
                        foreach (JToken queryRssAxisTuple in queryRssAxisTuples)
                        {
                            List<CellsetTupleMember> axisTupleMembers;
                            if (queryRssAxisTuple["Members"]?.HasValues ?? false)
                            {
                                var queryRssAxisTupleMembers = queryRssAxisTuple["Members"].Children();

                                axisTupleMembers = new List<CellsetTupleMember>(queryRssAxisTupleMembers.Count());
                                foreach (JToken queryRssAxisTupleMember in queryRssAxisTupleMembers)
                                {
                                    Element element = null;
                                    JToken queryRssAxisTupleMemberElement = queryRssAxisTupleMember["Element"];
                                    // Element data is optional. When absent or empty, the tuple
                                    // member gets a null element.
                                    if ((queryRssAxisTupleMemberElement?.HasValues) ?? false)
                                    {
                                        // Attributes are copied into a dictionary using
                                        // CaseAndSpaceInsensitiveComparer, so lookups ignore case
                                        // and spaces. Two attribute names equal under that
                                        // comparer make the dictionary constructor throw, and
                                        // ParseResponse records the exception.
                                        Dictionary<String, Object> queryRssAxisTupleMemberElementAttributes = queryRssAxisTupleMemberElement["Attributes"] != null && queryRssAxisTupleMemberElement["Attributes"].HasValues ? new Dictionary<String, Object>(queryRssAxisTupleMemberElement["Attributes"].ToObject<Dictionary<String, Object>>(), new CaseAndSpaceInsensitiveComparer()) : new Dictionary<String, Object>(0, new CaseAndSpaceInsensitiveComparer());
                                        element = new Element(StringConversion.ToStringValue(queryRssAxisTupleMemberElement["Name"]), PrimitiveConversion.ToIntValue(queryRssAxisTupleMemberElement["Index"]), PrimitiveConversion.ToIntValue(queryRssAxisTupleMemberElement["Level"]), EnumConversion.ToElementType(queryRssAxisTupleMemberElement["Type"]), StringConversion.ToStringValue(queryRssAxisTupleMemberElement["UniqueName"]), queryRssAxisTupleMemberElementAttributes);
                                    }
                                    // DisplayInfo and DisplayInfoAbove fall back to -1 only when
                                    // the property is absent. A present JSON null is still a
                                    // JToken and goes to ToIntValue.
                                    axisTupleMembers.Add(new CellsetTupleMember(Connection, StringConversion.ToStringValue(queryRssAxisTupleMember["Name"]), StringConversion.ToStringValue(queryRssAxisTupleMember["UniqueName"]), PrimitiveConversion.ToIntValue(queryRssAxisTupleMember["Ordinal"]), EnumConversion.ToMemberType(queryRssAxisTupleMember["Type"]), queryRssAxisTupleMember["DisplayInfo"] is JToken displayInfo ? PrimitiveConversion.ToIntValue(displayInfo) : -1, queryRssAxisTupleMember["DisplayInfoAbove"] is JToken displayInfoAbove ? PrimitiveConversion.ToIntValue(displayInfoAbove) : -1, element));
                                }
                            }
                            else
                            {
                                axisTupleMembers = new List<CellsetTupleMember>(0);
                            }

                            // The tuple ordinal comes from the JSON, not from its position in the
                            // array.
                            axisTuples.Add(new CellsetTuple(this.Connection, PrimitiveConversion.ToIntValue(queryRssAxisTuple["Ordinal"]), axisTupleMembers));
                        }
                    }
                    else
                    {
                        axisTuples = new List<CellsetTuple>(0);
                    }
                    // Ordinal and Cardinality are taken as sent by the server; nothing checks them
                    // against the number of parsed tuples.
                    axes.Add(new Axis(this.Connection, PrimitiveConversion.ToIntValue(queryRssAxis["Ordinal"]), PrimitiveConversion.ToIntValue(queryRssAxis["Cardinality"]), hierarchies, axisTuples));
                }
            }
            else
            {
                axes = new List<Axis>(0);
            }

            // A missing or empty Cells property produces an empty cell list, not an error.
            if (rss["Cells"]?.HasValues ?? false)
            {
                var queryRssCells = rss["Cells"].Children();
                cells = new List<Cell>(queryRssCells.Count());
                foreach (JToken queryRssCell in queryRssCells)
                {
                    List<IMember> cellKey;
                    if (queryRssCell["Members"]?.HasValues ?? false)
                    {
                        var queryRssCellMembers = queryRssCell["Members"].Children();

                        cellKey = new List<IMember>(queryRssCellMembers.Count());
                        foreach (JToken queryRssCellKeyPart in queryRssCellMembers)
                        {
                            Element element = null;
                            JToken queryRssCellKeyPartElement = queryRssCellKeyPart["Element"];
                            if ((queryRssCellKeyPartElement?.HasValues) ?? false)
                            {
                                Dictionary<String, Object> queryRssCellKeyPartElementAttributes = queryRssCellKeyPartElement["Attributes"] != null && queryRssCellKeyPartElement["Attributes"].HasValues ? new Dictionary<String, Object>(queryRssCellKeyPartElement["Attributes"].ToObject<Dictionary<String, Object>>(), new CaseAndSpaceInsensitiveComparer()) : new Dictionary<String, Object>(0, new CaseAndSpaceInsensitiveComparer());
                                element = new Element(StringConversion.ToStringValue(queryRssCellKeyPartElement["Name"]), PrimitiveConversion.ToIntValue(queryRssCellKeyPartElement["Index"]), PrimitiveConversion.ToIntValue(queryRssCellKeyPartElement["Level"]), EnumConversion.ToElementType(queryRssCellKeyPartElement["Type"]), StringConversion.ToStringValue(queryRssCellKeyPartElement["UniqueName"]), queryRssCellKeyPartElementAttributes);
                            }
                            // Cell coordinates are plain Member objects without the connection,
                            // unlike the CellsetTupleMember entries on the axes.
                            cellKey.Add(new Member(StringConversion.ToStringValue(queryRssCellKeyPart["Name"]), StringConversion.ToStringValue(queryRssCellKeyPart["UniqueName"]), PrimitiveConversion.ToIntValue(queryRssCellKeyPart["Ordinal"]), EnumConversion.ToMemberType(queryRssCellKeyPart["Type"]), element));
                        }
                    }
                    else
                    {
                        cellKey = new List<IMember>(0);
                    }
                    // Integer and Float tokens become a double with fallback 0, and anything else
                    // becomes a string. For example, 5 becomes 5.0 as a double and "abc" stays a
                    // string.
                    Object value = queryRssCell["Value"].Type == JTokenType.Integer || queryRssCell["Value"].Type == JTokenType.Float ? PrimitiveConversion.ToDoubleValue(queryRssCell["Value"], 0) : (Object)StringConversion.ToStringValue(queryRssCell["Value"]);
                    // Only an exact Status of "Error" marks the cell as an error. A missing Status
                    // gives false.
                    var isErrorCell = (queryRssCell["Status"]?.ToStringValue()) == "Error";
                    // Each of the three flags stays null unless its option is switched on and the
                    // property is present in the cell. For example, with UpdateableStatus off,
                    // Updateable is null even if the server sent it.
                    Cell c = new Cell(this.Connection, PrimitiveConversion.ToIntValue(queryRssCell["Ordinal"]), value, cellKey, isErrorCell)
                    {
                        Updateable = RequestContent.Options?.UpdateableStatus ?? false ? queryRssCell["Updateable"]?.ToCellUpdateableStatus() : null,
                        IsConsolidated = (RequestContent.Options?.ConsolidatedStatus ?? false) && queryRssCell["Consolidated"] != null ? PrimitiveConversion.ToBoolValue(queryRssCell["Consolidated"]) : (Boolean?)null,
                        IsRuleDerived = (RequestContent.Options?.RuleDerivedStatus ?? false) && queryRssCell["RuleDerived"] != null ? PrimitiveConversion.ToBoolValue(queryRssCell["RuleDerived"]) : (Boolean?)null,
                    };
                    cells.Add(c);
                }
            }
            else
            {
                cells = new List<Cell>(0);
            }

            return (cellsetID, cells, axes);
        }

        private (String cellsetID, List<Cell> cells, List<Axis> axes) ParseJsonResponseStreaming(String responseContent)
        {
            // CellSetJsonRoot reads the content itself. Axes and cells are then mapped, with
            // RequestContent passed along so cells can honour the same status options.
            CellSetJsonRoot root = new CellSetJsonRoot(responseContent);
            var axes = root.Axises.Select(x => x.GetAxis(Connection)).ToList();
            var cells = root.Cells.Select(x => x.GetCell(Connection, RequestContent)).ToList();

            return (root.ID, cells, axes);
        }

        public override Boolean ValidateTask()
        {
            // The status is captured once a response message exists and is never recomputed.
            // Success requires 201 Created, the answer to a cellset create.
            if (_responseCodeIsSuccess == null && ResponseMessage != null) _responseCodeIsSuccess = ResponseMessage.StatusCode == HttpStatusCode.Created;
            // Both a completed response and a successful status are needed. A complete response
            // with a null flag counts as failure through GetValueOrDefault.
            return ResponseIsComplete && _responseCodeIsSuccess.GetValueOrDefault();
        }

        /// <summary>
        /// Clears the cache of the <see cref="ParsedResponseValue"/>.
        /// </summary>
        public void ClearResponseParsedCache()
        {
            // After this reset, the next ParseResponse call parses the current ResponseContent
            // again.
            this.ResponseParsingIsComplete = false;
            this.ParsedResponseValue = null;
        }
        #endregion
        /// <summary>
        /// Cell ordinals are assumed to run with axis 0 varying fastest, then axis 1, then axis 2.
        /// Each cell's key is built in axis order from highest to lowest. The cells list must hold
        /// at least the product of all tuple counts, or indexing throws.
        /// </summary>
        private void GenerateCellMembers(List<Cell> cells, List<Axis> axes)
        {
            switch (axes.Count)
            {
                case 1:
                    {
                        Int32 cellId = 0;
                        for (Int32 t = 0; t < axes[0].TupleCount; t++)
                        {
                            // The capacity is only a size hint taken from the first tuple; each
                            // tuple's own members are copied.
                            var cellKey = new List<IMember>(axes[0].Tuples[0].Members.Count);
                            foreach (var cellAddressMember in axes[0].Tuples[t].Members)
                            {
                                cellKey.Add(new Member(cellAddressMember.Name, cellAddressMember.UniqueName, cellAddressMember.Ordinal, cellAddressMember.Type, cellAddressMember.Element));
                            }
                            // This replaces whatever Members the parser attached. MemberKeys is
                            // kept in step as the list of unique names in the same order.
                            cells[cellId].Members = cellKey;
                            cells[cellId].MemberKeys = cellKey.Select(e => e.UniqueName).ToList();
                            cellId++;
                        }
                        break;
                    }
                case 2:
                    {
                        Int32 cellId = 0;

                        // make cell key
                        for (Int32 rowIndex = 0; rowIndex < axes[1].TupleCount; rowIndex++)
                        {
                            // The row part of the key is built once per row and reused for every
                            // column in that row.
                            var cellKeyAxis = new List<IMember>(axes[1].Tuples[0].Members.Count);
                            foreach (var cellAddressMember in axes[1].Tuples[rowIndex].Members)
                            {
                                cellKeyAxis.Add(new Member(cellAddressMember.Name, cellAddressMember.UniqueName, cellAddressMember.Ordinal, cellAddressMember.Type, cellAddressMember.Element));
                            }

                            for (Int32 t = 0; t < axes[0].TupleCount; t++)
                            {
                                var cellKeyRowAxis = new List<IMember>(axes[0].Tuples[0].Members.Count);
                                foreach (var cellAddressMember in axes[0].Tuples[t].Members)
                                {
                                    cellKeyRowAxis.Add(new Member(cellAddressMember.Name, cellAddressMember.UniqueName, cellAddressMember.Ordinal, cellAddressMember.Type, cellAddressMember.Element));
                                }

                                // Row members come before column members in the key. For example,
                                // with 3 column tuples and 2 row tuples, cellId 4 is row 1 and
                                // column tuple 1, because 1*3 + 1 = 4.
                                var cellKey = new List<IMember>(cellKeyAxis.Count + cellKeyRowAxis.Count);
                                cellKey.AddRange(cellKeyAxis);
                                cellKey.AddRange(cellKeyRowAxis);
                                cells[cellId].Members = cellKey;
                                cells[cellId].MemberKeys = cellKey.Select(e => e.UniqueName).ToList();
                                cellId++;
                            }
                        }
                        break;
                    }
                case 3:
                    {
                        Int32 cellId = 0;

                        // make cell key
                        for (Int32 pageIndex = 0; pageIndex < axes[2].TupleCount; pageIndex++)
                        {
                            // The page part is built once per page tuple and shared by every row
                            // and column cell under it.
                            var cellKeyPageAxis = new List<IMember>(axes[2].Tuples[0].Members.Count);
                            foreach (var cellAddressMember in axes[2].Tuples[pageIndex].Members)
                            {
                                cellKeyPageAxis.Add(new Member(cellAddressMember.Name, cellAddressMember.UniqueName, cellAddressMember.Ordinal, cellAddressMember.Type, cellAddressMember.Element));
                            }

                            for (Int32 rowIndex = 0; rowIndex < axes[1].TupleCount; rowIndex++)
                            {
                                var cellKeyAxis = new List<IMember>(axes[1].Tuples[0].Members.Count);
                                foreach (var cellAddressMember in axes[1].Tuples[rowIndex].Members)
                                {
                                    cellKeyAxis.Add(new Member(cellAddressMember.Name, cellAddressMember.UniqueName, cellAddressMember.Ordinal, cellAddressMember.Type, cellAddressMember.Element));
                                }

                                for (Int32 t = 0; t < axes[0].TupleCount; t++)
                                {
                                    var cellKeyRowAxis = new List<IMember>(axes[0].Tuples[0].Members.Count);
                                    foreach (var cellAddressMember in axes[0].Tuples[t].Members)
                                    {
                                        cellKeyRowAxis.Add(new Member(cellAddressMember.Name, cellAddressMember.UniqueName, cellAddressMember.Ordinal, cellAddressMember.Type, cellAddressMember.Element));
                                    }

                                    // The key order is page, then row, then column. With 2 pages,
                                    // 2 rows and 3 columns, page 1, row 0, column 2 gives cellId
                                    // 1*6 + 0*3 + 2 = 8.
                                    var cellKey = new List<IMember>(cellKeyPageAxis.Count + cellKeyAxis.Count + cellKeyRowAxis.Count);
                                    cellKey.AddRange(cellKeyPageAxis);
                                    cellKey.AddRange(cellKeyAxis);
                                    cellKey.AddRange(cellKeyRowAxis);
                                    cells[cellId].Members = cellKey;
                                    cells[cellId].MemberKeys = cellKey.Select(e => e.UniqueName).ToList();
                                    cellId++;
                                }
                            }
                        }
                        break;
                    }
                default:
                    // Zero axes, or more than three, fall through to this throw, which
                    // ParseResponse records as ResponseParseException.
                    throw new ArgumentOutOfRangeException("axes", "Unexpected number of axes encountered in cellset.");
            }
        }
    }
}
