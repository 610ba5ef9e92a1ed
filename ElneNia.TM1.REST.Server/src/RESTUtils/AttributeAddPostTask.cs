/*
 * Sends a request to add an attribute and reads back the attribute the server returns.
 * ParseToRequestBody writes the Name and Type of RequestContent into a JSON body built by hand.
 * Once a response arrives, ParseResponse checks it with ValidateTask and builds an
 * AttributeDefinition from the returned Name and Type. Response errors are stored in
 * ResponseParseException, but request building has no catch, so its exceptions reach the caller.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

using Newtonsoft.Json.Linq;

using ElneNia.Toolkit.Serialization;
using ElneNia.Toolkit.Serialization.Converters;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    internal class AttributeAddPostTask
        : RESTPostTaskBase,
            IRequestParseable<IAttributeDefinition>,
            IResponseParseable<IAttributeDefinition>,
            IHasResponseParseException
    {
        public IAttributeDefinition RequestContent { get; set; }

        public void ParseToRequestBody()
        {
            // Name goes through ToJsonString and Type is written in its string form, each inside
            // quotes; a null RequestContent throws NullReferenceException.
            RequestBody = new StringContent(
                $@"{{""Name"":""{RequestContent.Name.ToJsonString()}"",""Type"":""{RequestContent.Type}""}}");

            RequestBody.Headers.ContentType = new MediaTypeHeaderValue("application/json");
        }

        public string RequestParsedContent { get; private set; }
        public bool RequestParsingIsComplete { get; private set; }
        public Exception RequestParseException { get; private set; }
        public void ClearRequestParsedCache()
        {
            RequestParsingIsComplete = false;
            RequestParsedContent = null;
        }

        public IAttributeDefinition ParsedResponseValue { get; private set; }
        public bool ResponseParsingIsComplete { get; private set; }
        public Exception ResponseParseException { get; private set; }
        public void ParseResponse()
        {
            if (ValidateTask() && !ResponseParsingIsComplete)
            {
                ParsedResponseValue = null;
                try
                {
                    // JObject.Parse throws if ResponseContent is not a JSON object, and the catch
                    // below stores that exception.
                    var responseObject = JObject.Parse(ResponseContent);

                    // A missing or blank Name, for example {"Name":""}, leaves ParsedResponseValue
                    // null without recording an exception.
                    if (!String.IsNullOrWhiteSpace((string)responseObject["Name"]))
                        ParsedResponseValue = new AttributeDefinition(
                            StringConversion.ToStringValue(responseObject["Name"], null),
                            EnumConversion.ToAttributeType(responseObject["Type"]));
                }
                catch (Exception ex)
                {
                    ResponseParseException = ex;
                }
                finally
                {
                    ClearResponseCache();
                }
            }

            // Set even when ValidateTask fails, so later calls skip parsing until
            // ClearResponseParsedCache resets it.
            ResponseParsingIsComplete = true;
        }

        public void ClearResponseParsedCache()
        {
            ResponseParsingIsComplete = false;
            ParsedResponseValue = null;
        }

        private bool? _responseCodeIsSuccess = null;

        /// <summary>
        /// Success means status 201 Created; the first status seen is cached and reused, and while
        /// ResponseMessage is null the result is false.
        /// </summary>
        public override bool ValidateTask()
        {
            if (!_responseCodeIsSuccess.HasValue && ResponseMessage != null)
                _responseCodeIsSuccess = ResponseMessage.StatusCode == HttpStatusCode.Created;

            return ResponseIsComplete && _responseCodeIsSuccess.GetValueOrDefault();
        }
    }
}
