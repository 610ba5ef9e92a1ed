/*
 * Sends an MDX set query as a POST and turns the JSON reply into an Axis holding hierarchy names
 * and tuples. ParseToRequestBody must run first: it sets the endpoint query and JSON body from
 * RequestContent and stores the server version that ParseResponse later reads. ParseResponse uses
 * ValidateTask, which caches whether the status was 201 Created, and then walks the nested
 * Hierarchies, Tuples, Members and Element objects into lists. Parse failures are stored in
 * ResponseParseException instead of being thrown, and ClearResponseParsedCache must be called
 * before the reply can be parsed again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

using Newtonsoft.Json.Linq;

using ElneNia.Toolkit.Serialization;
using ElneNia.Toolkit.Serialization.Converters;
using ElneNia.Toolkit.Utils;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    /// <summary>
    /// Runs an MDX set query and builds the returned axis with its hierarchies, tuples, members and
    /// elements.
    /// </summary>
    internal class AxisSetQueryPostTask
        : RESTPostTaskBase,
            IResponseParseable<Axis>,
            IHasResponseParseException,
            IRequestParseable<RESTSetQueryRequestSettings>
    {
        /// <summary>
        /// Must be set before ParseToRequestBody, which has no try block, so a null value throws
        /// there instead of being recorded.
        /// </summary>
        public RESTSetQueryRequestSettings RequestContent { get; set; }

        /// <summary>
        /// Set only by ParseToRequestBody and read only by ParseResponse when deciding whether to
        /// shift the ordinal.
        /// </summary>
        private System.Version _currentServerVersion;

        public void ParseToRequestBody()
        {
            // The server version is captured here because ParseResponse uses it to adjust the
            // ordinal, so this must run first.
            _currentServerVersion = RequestContent.ServerVersion;
            // The endpoint comes entirely from the settings object, so the same task class serves
            // whatever target the settings build.
            RESTQuery = RequestContent.GetCompleteRESTEndpointQuery();

            // A blank MDX query sends an empty object instead of an MDX property.
            RequestBody = new StringContent(
                string.IsNullOrWhiteSpace(RequestContent.MdxSetQuery)
                    ? $@"{{}}"
                    : $@"{{""MDX"":""{RequestContent.MdxSetQuery.ToJsonString()}""}}");

            RequestBody.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }

        /// <summary>
        /// RequestParsedContent and RequestParsingIsComplete are only reset in the code shown,
        /// never filled.
        /// </summary>
        public string RequestParsedContent { get; private set; }
        public bool RequestParsingIsComplete { get; private set; }
        public Exception RequestParseException { get; private set; }
        /// <summary>
        /// Resets the two request-parse values; RequestParseException is left as it was.
        /// </summary>
        public void ClearRequestParsedCache()
        {
            RequestParsingIsComplete = false;
            RequestParsedContent = null;
        }

        /// <summary>
        /// Stays null when the status check fails, when parsing throws, or before any parse.
        /// </summary>
        public Axis ParsedResponseValue { get; private set; }
        public bool ResponseParsingIsComplete { get; private set; }
        public Exception ResponseParseException { get; private set; }
        /// <summary>
        /// Because ValidateTask is checked inside the first-run block, a call made before the
        /// response arrives still marks parsing complete with a null value, and later calls do
        /// nothing until ClearResponseParsedCache is called.
        /// </summary>
        public void ParseResponse()
        {
            // Unlike the other tasks, a completed parse keeps its value, and the response cache is
            // not cleared here.
            if (!ResponseParsingIsComplete)
            {
                // The axis is assigned only after every part has been built, so an exception
                // partway through never exposes a half-built result.
                ParsedResponseValue = null;

                try
                {
                    if (ValidateTask())
                    {
                        // JObject.Parse throws on null or malformed text, and the catch below
                        // records it.
                        var responseObject = JObject.Parse(ResponseContent);

                        // These casts throw when Ordinal or Cardinality is missing; the catch
                        // below records that.
                        var ordinal = ((int)responseObject["Ordinal"]);
                        var cardinality = ((int)responseObject["Cardinality"]);

                        // The list is sized from the child count so the loop below fills it
                        // without resizing.
                        List<string> hierarchyNames;

                        // Hierarchies must be present: a missing property throws here, while
                        // Tuples below may be absent.
                        if (responseObject["Hierarchies"].HasValues)
                        {
                            // Count() enumerates the children once for the capacity, and the
                            // foreach enumerates them again.
                            var hierarchiesItems = responseObject["Hierarchies"].Children();
                            hierarchyNames = new List<string>(hierarchiesItems.Count());

                            // Hierarchy order in the JSON is kept; a hierarchy without UniqueName
                            // adds a null entry rather than being skipped.
                            foreach (var hierarchy in hierarchiesItems)
                                hierarchyNames.Add(((string)hierarchy["UniqueName"]));
                        }
                        else
                            hierarchyNames = new List<string>(0);

                        // Tuples keep the order in which the server lists them.
                        List<CellsetTuple> tuples;

                        // The null-conditional with ?? false treats a missing Tuples property the
                        // same as an empty array.
                        if ((responseObject["Tuples"]?.HasValues) ?? false)
                        {
                            // Each tuple object is read independently; a malformed one aborts the
                            // whole parse through the outer catch.
                            var tuplesItems = responseObject["Tuples"].Children();
                            tuples = new List<CellsetTuple>(tuplesItems.Count());

                            foreach (var tuple in tuplesItems)
                            {
                                // Built fresh for each tuple so no member list is shared between
                                // tuples.
                                List<CellsetTupleMember> members;

                                // Members may be absent or empty; the tuple is then kept with an
                                // empty member list.
                                if ((tuple[nameof(CellsetTuple.Members)]?.HasValues) ?? false)
                                {
                                    // Children of the Members array are each expected to be a JSON
                                    // object with the keys read below.
                                    var membersItems = tuple[nameof(CellsetTuple.Members)].Children();
                                    members = new List<CellsetTupleMember>(membersItems.Count());

                                    // Member order is preserved, so positions in the list match
                                    // the order of the JSON array.
                                    foreach (var member in membersItems)
                                    {
                                        // Declared per member so a missing Element never reuses
                                        // the previous member's element.
                                        Element element = null;
                                        // Keys are taken from nameof on the model properties, so
                                        // renaming Element, Name, UniqueName, Ordinal or Type in
                                        // those classes changes which JSON keys are read.
                                        var jsonElement = member[nameof(CellsetTupleMember.Element)];

                                        // A member without element data keeps a null element.
                                        if ((jsonElement?.HasValues) ?? false)
                                        {
                                            // Attribute lookups ignore case and spaces, and an
                                            // empty dictionary is used when attributes are absent.
                                            var elementAttributes =
                                                (jsonElement["Attributes"] != null) &&
                                                (jsonElement["Attributes"].HasValues)
                                                    ? new Dictionary<string, dynamic>(
                                                        jsonElement["Attributes"]
                                                            .ToObject<Dictionary<string, dynamic>>(),
                                                        new CaseAndSpaceInsensitiveComparer())
                                                    : new Dictionary<string, dynamic>(
                                                        0,
                                                        new CaseAndSpaceInsensitiveComparer());

                                            // Missing index and level default to 0.
                                            element = new Element(
                                                (string)jsonElement[nameof(Element.Name)],
                                                PrimitiveConversion.ToIntValue(
                                                    jsonElement[nameof(Element.Index)],
                                                    0),
                                                PrimitiveConversion.ToIntValue(
                                                    jsonElement[nameof(Element.Level)],
                                                    0),
                                                EnumConversion.ToElementType(
                                                    jsonElement[nameof(Element.Type)]),
                                                ((string)jsonElement[nameof(Element.UniqueName)]),
                                                elementAttributes,
                                                null);
                                        }

                                        // Missing display info values default to -1 and a missing
                                        // ordinal to 0.
                                        members.Add(
                                            new CellsetTupleMember(
                                                Connection,
                                                ((string)member[nameof(CellsetTupleMember.Name)]),
                                                ((string)member[nameof(CellsetTupleMember.UniqueName)]),
                                                PrimitiveConversion.ToIntValue(
                                                    member[nameof(CellsetTupleMember.Ordinal)],
                                                    0),
                                                EnumConversion.ToMemberType(
                                                    member[nameof(CellsetTupleMember.Type)]),
                                                PrimitiveConversion.ToIntValue(
                                                    member["DisplayInfo"],
                                                    -1),
                                                PrimitiveConversion.ToIntValue(
                                                    member["DisplayInfoAbove"],
                                                    -1),
                                                element));
                                    }
                                }
                                else
                                    members = new List<CellsetTupleMember>(0);

                                // A tuple without an Ordinal gets 0, so several such tuples would
                                // share that ordinal.
                                tuples.Add(
                                    new CellsetTuple(
                                        Connection,
                                        PrimitiveConversion.ToIntValue(
                                            tuple[nameof(CellsetTuple.Ordinal)],
                                            0),
                                        members));
                            }
                        }
                        else
                            tuples = new List<CellsetTuple>(0);

                        // From this server version on, the reported ordinal is shifted up by one,
                        // e.g. 0 becomes 1.
                        if (_currentServerVersion >= RESTConstants.ProductVersion_PA_2_0_2)
                            ordinal += 1;

                        // The second argument is always 1 for this query.
                        ParsedResponseValue = new Axis(
                            Connection,
                            1,
                            ordinal,
                            hierarchyNames,
                            tuples);
                    }
                }
                catch (Exception ex)
                {
                    // Any parse failure leaves ParsedResponseValue null and is still marked
                    // complete below.
                    ResponseParseException = ex;
                }
            }

            // Outside the first-run block, so the flag is set on success, on failure and on a
            // failed status check alike.
            ResponseParsingIsComplete = true;
        }

        /// <summary>
        /// Null means no response message has been seen yet; once set it is never recomputed.
        /// </summary>
        private bool? _responseCodeIsSuccess = null;

        /// <summary>
        /// Returns true only when the response is complete and the status was 201 Created; any
        /// other status, including 200, counts as failure.
        /// </summary>
        public override bool ValidateTask()
        {
            // The comparison happens the first time a response message exists, so later calls
            // reuse that first result.
            if (!_responseCodeIsSuccess.HasValue && ResponseMessage != null)
                _responseCodeIsSuccess = ResponseMessage.StatusCode == HttpStatusCode.Created;

            // Before a response exists the cache is null and GetValueOrDefault yields false.
            return ResponseIsComplete && _responseCodeIsSuccess.GetValueOrDefault();
        }

        /// <summary>
        /// Lets ParseResponse run again against whatever ResponseContent then holds;
        /// ResponseParseException from the earlier run is not cleared.
        /// </summary>
        public void ClearResponseParsedCache()
        {
            ResponseParsingIsComplete = false;
            ParsedResponseValue = null;
        }
    }

}
