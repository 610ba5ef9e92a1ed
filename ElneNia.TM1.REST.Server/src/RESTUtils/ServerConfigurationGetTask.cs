/*
 * Turns the server's configuration JSON into a ServerConfiguration value once a GET has succeeded.
 * ParseResponse reads each named property from the response object and passes it through the
 * string, number, bool and enum converters, in the order the constructor takes them. Any failure
 * while parsing is kept in ResponseParseException rather than thrown. ClearResponseParsedCache
 * lets a later response be parsed again.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    internal class ServerConfigurationGetTask : RESTGetTaskBase, IResponseParseable<ServerConfiguration>, IHasResponseParseException
    {
        public ServerConfiguration ParsedResponseValue { get; private set; }
        public bool ResponseParsingIsComplete { get; private set; }
        public Exception ResponseParseException { get; private set; }

        public void ParseResponse()
        {
            // Runs only for a valid response that has not been parsed yet; otherwise the earlier
            // value, or the default, stays in place.
            if (ValidateTask() && !ResponseParsingIsComplete)
            {
                try {
                    // Throws, and so records the error, when the content is not a JSON object, for
                    // example an array or empty text.
                    JObject responseJson = JObject.Parse(ResponseContent);

                    // The argument order must match the constructor. A property missing from the
                    // JSON is looked up as a null token and handed to its converter unchanged.
                    // ClientCAMURI arrives as one string and is wrapped in a one-item list.
                    ParsedResponseValue = new ServerConfiguration(
                        StringConversion.ToStringValue(responseJson["AdminHost"]),
                        StringConversion.ToStringValue(responseJson["ProductVersion"]),
                        PrimitiveConversion.ToUintValue  (responseJson["PortNumber"]),
                        PrimitiveConversion.ToUintValue  (responseJson["ClientMessagePortNumber"]),
                        PrimitiveConversion.ToUintValue  (responseJson["HTTPPortNumber"]),
                        EnumConversion.ToAuthenticationType   (responseJson["SecurityMode"]),
                        PrimitiveConversion.ToBoolValue  (responseJson["IntegratedSecurityMode"]),
                        StringConversion.ToStringValue(responseJson["ServicePrincipalName"]),
                        StringConversion.ToStringValue(responseJson["SecurityPackageName"]),
                        StringConversion.ToStringValue(responseJson["ServerCAMURI"]),
                        new List<string> { StringConversion.ToStringValue(responseJson["ClientCAMURI"]) },
                        StringConversion.ToStringValue(responseJson["WebCAMURI"]),
                        PrimitiveConversion.ToUintValue  (responseJson["ClientPingCAMPassport"]),
                        PrimitiveConversion.ToBoolValue  (responseJson["AllowSeparateNandCRules"]),
                        StringConversion.ToStringValue(responseJson["DistributedOutputDir"]),
                        PrimitiveConversion.ToBoolValue  (responseJson["DisableSandboxing"]),
                        PrimitiveConversion.ToBoolValue  (responseJson["JobQueuing"]),
                        PrimitiveConversion.ToBoolValue(responseJson["ForceReevaluationOfFeedersForFedCellsOnDataChange"]),
                        StringConversion.ToStringValue(responseJson["DataBaseDirectory"]),
                        PrimitiveConversion.ToBoolValue  (responseJson["UnicodeUpperLowerCase"])
                    );
                }
                catch (Exception parseEx) { ResponseParseException = parseEx; }
                finally { ClearResponseCache(); }
            }

            // Set even when validation failed, so a true flag alone does not mean
            // ParsedResponseValue holds data.
            ResponseParsingIsComplete = true;
        }

        public void ClearResponseParsedCache()
        {
            ResponseParsingIsComplete = false;
            // Resetting the flag lets the next ParseResponse read a fresh response.
            ParsedResponseValue = default(ServerConfiguration);
        }
    }
}
