/*
 * Builds the JSON bodies of POST calls that create dimensions, cubes, elements, edges and groups
 * or write cell values, and reads the answers of calls that run a chore or begin and end a change
 * set. For a body task the caller sets RequestContent and then calls ParseToRequestBody, which
 * asks the subclass's BuildRequestJson for the JSON and fills RequestBody; errors are kept, not
 * thrown. Answer tasks are read by ParseResponse once the call has returned, and the result is
 * cached until ClearResponseParsedCache. Element paths for cell writes come from
 * CubeValueTupleItem and are gathered into the body by CubeUpdateValuesDefinition.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    /// <summary>
    /// A POST task whose body is the JSON that <see cref="BuildRequestJson"/> makes from the
    /// request content; a failure to build it is kept in RequestParseException.
    /// </summary>
    internal abstract class JsonBodyPostTaskBase<T> : RESTPostTaskBase, IRequestParseable<T>
    {
        public T RequestContent { get; set; }
        public string RequestParsedContent { get; private set; }
        public bool RequestParsingIsComplete { get; private set; }
        public Exception RequestParseException { get; private set; }

        protected abstract JToken BuildRequestJson(T content);

        /// <summary>
        /// Builds afresh on every call, whatever the completion flag says. The flag is set whether
        /// or not building failed, so callers must look at RequestParseException to tell the two
        /// apart; when BuildRequestJson throws, RequestBody is left as it was.
        /// </summary>
        public void ParseToRequestBody()
        {
            try
            {
                // Formatting.None writes the JSON on one line without indentation.
                RequestParsedContent = BuildRequestJson(RequestContent).ToString(Formatting.None);
                RequestBody = new StringContent(RequestParsedContent);
                // StringContent starts with a text/plain type; this replaces it with
                // application/json without a charset parameter, while the bytes stay UTF-8.
                RequestBody.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            }
            catch (Exception ex)
            {
                RequestParseException = ex;
            }
            RequestParsingIsComplete = true;
        }

        /// <summary>
        /// Only the flag and the built text are reset.
        /// </summary>
        public void ClearRequestParsedCache()
        {
            RequestParsingIsComplete = false;
            RequestParsedContent = null;
        }

        /// <summary>
        /// Every value other than String and Consolidated, including any other member of
        /// ElementType, is sent as "Numeric".
        /// </summary>
        protected static string ElementTypeName(ElementType type) => type switch
        {
            ElementType.String => "String",
            ElementType.Consolidated => "Consolidated",
            _ => "Numeric"
        };
    }

    /// <summary>Creates a dimension with its same-named hierarchy.</summary>
    internal class DimensionCreatePostTask : JsonBodyPostTaskBase<string>
    {
        /// <summary>
        /// For "Region" the body is {"Name":"Region","Hierarchies":[{"Name":"Region"}]}.
        /// </summary>
        protected override JToken BuildRequestJson(string name) =>
            new JObject { ["Name"] = name, ["Hierarchies"] = new JArray(new JObject { ["Name"] = name }) };
    }

    /// <summary>Creates a dimension whose hierarchy holds the given elements.</summary>
    internal class DimensionCreateWithElementsPostTask : JsonBodyPostTaskBase<Tuple<string, List<IElement>>>
    {
        /// <summary>
        /// Item1 names both the dimension and its hierarchy, and each element of Item2 becomes
        /// {"Name":..., "Type":...}; a null Item2 makes Select throw, which ends up in
        /// RequestParseException.
        /// </summary>
        protected override JToken BuildRequestJson(Tuple<string, List<IElement>> content) =>
            new JObject
            {
                ["Name"] = content.Item1,
                ["Hierarchies"] = new JArray(new JObject
                {
                    ["Name"] = content.Item1,
                    ["Elements"] = new JArray(content.Item2.Select(e => new JObject { ["Name"] = e.Name, ["Type"] = ElementTypeName(e.Type) }))
                })
            };
    }

    /// <summary>Creates a cube over the given dimensions (the server version is not needed for the body).</summary>
    internal class CubeCreatePostTask : JsonBodyPostTaskBase<Tuple<string, List<string>, Version>>
    {
        /// <summary>
        /// Dimensions are bound by OData reference rather than embedded, each name passed through
        /// RESTTools.EncodeEntityNameForUrlString inside Dimensions('...'); with "Region" and
        /// "Month" the array holds two such references in that order.
        /// </summary>
        protected override JToken BuildRequestJson(Tuple<string, List<string>, Version> content) =>
            new JObject
            {
                ["Name"] = content.Item1,
                ["Dimensions@odata.bind"] = new JArray(content.Item2.Select(d => $"Dimensions('{RESTTools.EncodeEntityNameForUrlString(d)}')"))
            };
    }

    /// <summary>Adds an element to a hierarchy.</summary>
    internal class ElementAddPostTask : JsonBodyPostTaskBase<IElement>
    {
        protected override JToken BuildRequestJson(IElement element) =>
            new JObject { ["Name"] = element.Name, ["Type"] = ElementTypeName(element.Type) };
    }

    /// <summary>Adds a parent-child edge with its weight to a hierarchy (dimension, hierarchy, edge).</summary>
    internal class HierarchyEdgeAddPostTask : JsonBodyPostTaskBase<Tuple<string, string, IEdge>>
    {
        /// <summary>
        /// Only the edge goes into the body; Item1 and Item2 are not used here. The child's name is
        /// sent under "ComponentName".
        /// </summary>
        protected override JToken BuildRequestJson(Tuple<string, string, IEdge> content) =>
            new JObject { ["ParentName"] = content.Item3.ParentName, ["ComponentName"] = content.Item3.ChildName, ["Weight"] = content.Item3.Weight };
    }

    /// <summary>Creates a security group.</summary>
    internal class GroupCreatePostTask : JsonBodyPostTaskBase<string>, IHasResponseParseException
    {
        /// <summary>
        /// The body is just {"Name": name}.
        /// </summary>
        protected override JToken BuildRequestJson(string name) => new JObject { ["Name"] = name };

        /// <summary>The answer carries nothing to parse, so there is never a parse failure.</summary>
        public Exception ResponseParseException => null;
    }

    /// <summary>
    /// Writes values by element tuples: posted to Cubes('name')/tm1.Update with body
    /// [{"Cells":[{"Tuple@odata.bind":[element paths]}],"Value":v}, ...].
    /// </summary>
    internal class CubeUpdateCellsPostTask : JsonBodyPostTaskBase<CubeUpdateValuesDefinition>
    {
        protected override JToken BuildRequestJson(CubeUpdateValuesDefinition definition) => definition.RestRequestBody;
    }

    /// <summary>One element of a cell's tuple; a null hierarchy is the dimension's same-named one.</summary>
    internal class CubeValueTupleItem
    {
        public string DimensionName { get; set; }
        public string HierarchyName { get; set; }
        public string ElementName { get; set; }

        /// <summary>
        /// With dimension "Region", hierarchy null and element "North" the path is
        /// Dimensions('Region')/Hierarchies('Region')/Elements('North'), each name first passed
        /// through RESTTools.EncodeEntityNameForUrlString.
        /// </summary>
        public string ElementPath =>
            $"Dimensions('{RESTTools.EncodeEntityNameForUrlString(DimensionName)}')/Hierarchies('{RESTTools.EncodeEntityNameForUrlString(HierarchyName ?? DimensionName)}')/Elements('{RESTTools.EncodeEntityNameForUrlString(ElementName)}')";
    }

    /// <summary>The values to write to a cube, each with its element tuple.</summary>
    internal class CubeUpdateValuesDefinition
    {
        /// <summary>
        /// Each entry pairs the elements that address one cell with the value to write there.
        /// </summary>
        public List<Tuple<List<CubeValueTupleItem>, object>> ValuesToUpdate { get; set; }

        public string ChangeSetId { get; set; }

        public string RestAction => "tm1.Update";

        public string RestQueryParameters => CellsetUpdateValuesDefinition.ChangeSetQuery(ChangeSetId);

        public JToken RestRequestBody =>
            new JArray((ValuesToUpdate ?? new List<Tuple<List<CubeValueTupleItem>, object>>()).Select(v => new JObject
            {
                ["Cells"] = new JArray(new JObject { ["Tuple@odata.bind"] = new JArray(v.Item1.Select(t => t.ElementPath)) }),
                ["Value"] = JToken.FromObject(v.Item2 ?? "")
            }));
    }

    /// <summary>Runs a chore; success is any 2xx answer.</summary>
    internal class ChoreExecutePostTask : RESTPostTaskBase, IResponseParseable<ChoreExecuteResponse>, IHasResponseParseException
    {
        public ChoreExecuteResponse ParsedResponseValue { get; private set; }
        public bool ResponseParsingIsComplete { get; private set; }
        public Exception ResponseParseException { get; private set; }

        /// <summary>
        /// Unlike the other answer tasks this one also reads a failed call, choosing in order: a
        /// valid call is success; otherwise a non-empty body gives the server's error message, or
        /// the raw body when none was read; an empty body with 404 means the chore is missing;
        /// anything else gets a general failure text. A second call does nothing until
        /// ClearResponseParsedCache.
        /// </summary>
        public void ParseResponse()
        {
            if (!ResponseParsingIsComplete)
            {
                try
                {
                    if (ValidateTask())
                        ParsedResponseValue = new ChoreExecuteResponse(true, null);
                    else if (!string.IsNullOrEmpty(ResponseContent))
                        ParsedResponseValue = new ChoreExecuteResponse(false, "Error running chore: " + (ResponseErrorMessage?.ErrorMessage ?? ResponseContent));
                    else if (ResponseMessage?.StatusCode == System.Net.HttpStatusCode.NotFound)
                        ParsedResponseValue = new ChoreExecuteResponse(false, "The specified chore does not exist.");
                    else
                        ParsedResponseValue = new ChoreExecuteResponse(false, "Chore did not run successfully; no additional error information provided.");
                }
                catch (Exception ex)
                {
                    ResponseParseException = ex;
                }
            }
            // Set after a caught exception too, so a failed read is not retried on the next call.
            ResponseParsingIsComplete = true;
        }

        public void ClearResponseParsedCache()
        {
            ResponseParsingIsComplete = false;
            ParsedResponseValue = null;
        }
    }

    /// <summary>Begins a change set; the answer's "value" is its id.</summary>
    internal class ChangeSetBeginPostTask : RESTPostTaskBase, IResponseParseable<string>, IHasResponseParseException
    {
        public string ParsedResponseValue { get; private set; }
        public bool ResponseParsingIsComplete { get; private set; }
        public Exception ResponseParseException { get; private set; }

        public void ParseResponse()
        {
            // Only a valid, not yet read answer is parsed; for a failed call ParsedResponseValue
            // stays null while the flag is still set.
            if (ValidateTask() && !ResponseParsingIsComplete)
            {
                // The answer is expected to be a JSON object whose "value" holds the change set
                // id; a body that is not such an object ends up in ResponseParseException.
                try { ParsedResponseValue = StringConversion.ToStringValue(JObject.Parse(ResponseContent)["value"]); }
                catch (Exception ex) { ResponseParseException = ex; }
            }
            ResponseParsingIsComplete = true;
        }

        public void ClearResponseParsedCache()
        {
            ResponseParsingIsComplete = false;
            ParsedResponseValue = null;
        }
    }

    /// <summary>Ends a change set; the answer's "value" is the number of changes it held.</summary>
    internal class ChangeSetEndPostTask : JsonBodyPostTaskBase<string>, IResponseParseable<int>, IHasResponseParseException
    {
        /// <summary>
        /// The body only names the change set to end, as {"ChangeSetID": id}.
        /// </summary>
        protected override JToken BuildRequestJson(string changeSetId) => new JObject { ["ChangeSetID"] = changeSetId };

        public int ParsedResponseValue { get; private set; }
        public bool ResponseParsingIsComplete { get; private set; }
        public Exception ResponseParseException { get; private set; }

        public void ParseResponse()
        {
            if (ValidateTask() && !ResponseParsingIsComplete)
            {
                // Stays 0 when the call failed or the body could not be read, so 0 alone does not
                // tell an empty change set from a failure.
                try { ParsedResponseValue = PrimitiveConversion.ToIntValue(JObject.Parse(ResponseContent)["value"]); }
                catch (Exception ex) { ResponseParseException = ex; }
            }
            ResponseParsingIsComplete = true;
        }

        public void ClearResponseParsedCache()
        {
            ResponseParsingIsComplete = false;
            // Resets to 0, the same value a failed read leaves.
            ParsedResponseValue = 0;
        }
    }
}
