/*
 * Reads the server's properties JSON into a RESTServerProperties value after a successful GET.
 * ParseResponse maps eleven named fields through the shared converters and records any parse
 * failure in ResponseParseException. It runs ClearResponseCache whether parsing worked or not.
 */
using System;
using Newtonsoft.Json.Linq;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    internal class ServerPropertiesGetTask : RESTGetTaskBase, IResponseParseable<RESTServerProperties>, IHasResponseParseException
    {
        public RESTServerProperties ParsedResponseValue { get; private set; }
        public bool ResponseParsingIsComplete { get; private set; }
        public Exception ResponseParseException { get; private set; }

        public void ParseResponse()
        {
            if (ValidateTask() && !ResponseParsingIsComplete)
            {
                try {
                    JObject responseJson = JObject.Parse(ResponseContent);

                    // Here IntegratedSecurityMode, not SecurityMode, feeds the authentication type
                    // converter, and ClientCAMURI stays a single string.
                    ParsedResponseValue = new RESTServerProperties(
                        StringConversion.ToStringValue(responseJson["ProductVersion"]),
                        StringConversion.ToStringValue(responseJson["Name"]),
                        PrimitiveConversion.ToUintValue  (responseJson["PortNumber"]),
                        PrimitiveConversion.ToUintValue  (responseJson["ClientMessagePortNumber"]),
                        PrimitiveConversion.ToUintValue  (responseJson["HTTPPortNumber"]),
                        PrimitiveConversion.ToBoolValue  (responseJson["UsingSSL"]),
                        StringConversion.ToStringValue(responseJson["SecurityPackageName"]),
                        StringConversion.ToStringValue(responseJson["ServicePrincipalName"]),
                        EnumConversion.ToAuthenticationType   (responseJson["IntegratedSecurityMode"]),
                        StringConversion.ToStringValue(responseJson["ClientCAMURI"]),
                        PrimitiveConversion.ToUintValue  (responseJson["ClientPingCAMPassport"])
                    );
                }
                catch (Exception parseEx) { ResponseParseException = parseEx; }
                finally { ClearResponseCache(); }
            }

            // Completion is flagged on every call, including when validation failed and nothing
            // was parsed.
            ResponseParsingIsComplete = true;
        }

        public void ClearResponseParsedCache()
        {
            ResponseParsingIsComplete = false;
            ParsedResponseValue = default(RESTServerProperties);
        }
    }
}
