using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    /// <summary>
    /// Turns the server configuration reply into a ServerConfiguration object.
    /// </summary>
    internal class ServerConfigurationGetTask : RESTGetTaskBase, IResponseParseable<ServerConfiguration>, IHasResponseParseException
    {
        public ServerConfiguration ParsedResponseValue { get; private set; }
        public bool ResponseParsingIsComplete { get; private set; }
        public Exception ResponseParseException { get; private set; }

        public void ParseResponse()
        {
            // Parses only once; a second call after completion does nothing until
            // ClearResponseParsedCache resets the flag.
            if (ValidateTask() && !ResponseParsingIsComplete)
            {
                try {
                    // Any failure in parsing or conversion is kept in ResponseParseException
                    // instead of being thrown, and ParsedResponseValue then stays as it was.
                    JObject responseJson = JObject.Parse(ResponseContent);

                    ParsedResponseValue = new ServerConfiguration(
                        adminHost:                       StringConversion.ToStringValue(responseJson["AdminHost"]),
                        productVersion:                  StringConversion.ToStringValue(responseJson["ProductVersion"]),
                        portNumber:                      PrimitiveConversion.ToUintValue  (responseJson["PortNumber"]),
                        messagePortNumber:               PrimitiveConversion.ToUintValue  (responseJson["ClientMessagePortNumber"]),
                        httpPortNumber:                  PrimitiveConversion.ToUintValue  (responseJson["HTTPPortNumber"]),
                        securityMode:                    EnumConversion.ToAuthenticationType   (responseJson["SecurityMode"]),
                        integratedSecurityMode:          PrimitiveConversion.ToBoolValue  (responseJson["IntegratedSecurityMode"]),
                        servicePrincipalName:            StringConversion.ToStringValue(responseJson["ServicePrincipalName"]),
                        securityPackageName:             StringConversion.ToStringValue(responseJson["SecurityPackageName"]),
                        serverCAMURI:                    StringConversion.ToStringValue(responseJson["ServerCAMURI"]),
                        clientCAMURI:                    new List<string> { StringConversion.ToStringValue(responseJson["ClientCAMURI"]) },
                        webCAMURI:                       StringConversion.ToStringValue(responseJson["WebCAMURI"]),
                        clientPingCAMPassport:           PrimitiveConversion.ToUintValue  (responseJson["ClientPingCAMPassport"]),
                        allowSeparateNandCRules:         PrimitiveConversion.ToBoolValue  (responseJson["AllowSeparateNandCRules"]),
                        distributedOutputDir:            StringConversion.ToStringValue(responseJson["DistributedOutputDir"]),
                        disableSandboxing:               PrimitiveConversion.ToBoolValue  (responseJson["DisableSandboxing"]),
                        jobQueuing:                      PrimitiveConversion.ToBoolValue  (responseJson["JobQueuing"]),
                        forceReevaluationOfFeedersForFedCellsOnDataChange: PrimitiveConversion.ToBoolValue(responseJson["ForceReevaluationOfFeedersForFedCellsOnDataChange"]),
                        dataBaseDirectory:               StringConversion.ToStringValue(responseJson["DataBaseDirectory"]),
                        unicodeUpperLowerCase:           PrimitiveConversion.ToBoolValue  (responseJson["UnicodeUpperLowerCase"])
                    );
                }
                catch (Exception parseEx) { ResponseParseException = parseEx; }
                finally { ClearResponseCache(); }
            }

            // Set even when validation fails or parsing throws, so a failed task is not parsed
            // again on the next call.
            ResponseParsingIsComplete = true;
        }

        /// <summary>
        /// Resets the flag as well as the value, so the next ParseResponse call parses again.
        /// </summary>
        public void ClearResponseParsedCache()
        {
            ResponseParsingIsComplete = false;
            ParsedResponseValue = default(ServerConfiguration);
        }
    }
}
