/*
 * Builds attribute definitions from a REST response, pairing each entry's Name with an attribute
 * type converted from its Type field. An empty JSON "value" array yields an empty list, and any
 * parse failure is kept in ResponseParseException. ParseResponse works once per
 * ClearResponseParsedCache cycle and releases the cached response after each attempt.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json.Linq;

using ElneNia.Toolkit.Extensions;


namespace ElneNia.TM1.REST.Server.RESTUtils
{
    internal class AttributeDefinitionsGetTask : RESTGetTaskBase, IResponseParseable<List<IAttributeDefinition>>, IHasResponseParseException
    {
        #region IResponseParsable Implementation

        public List<IAttributeDefinition> ParsedResponseValue { get; private set; }
        public bool ResponseParsingIsComplete { get; private set; }
        public Exception ResponseParseException { get; private set; }

        public void ParseResponse()
        {
            if (ValidateTask() && !ResponseParsingIsComplete)
            {
                try
                {
                    JObject responseObject;

                    responseObject = JObject.Parse(this.ResponseContent);
                    // There is no null check here, so a response lacking "value" throws. The catch
                    // below records that exception, and ParsedResponseValue stays null.
                    if (responseObject[ "value" ].HasValues)
                    {
                        var attrDefinitions = new List<IAttributeDefinition>(responseObject[ "value" ].Children().Count());

                        attrDefinitions.AddRange(responseObject[ "value" ]
                                                    .Children()
                                                    .Select(value => new AttributeDefinition(value[ "Name" ].ToStringValue(),
                                                                                             value[ "Type" ].ToAttributeType())));

                        this.ParsedResponseValue = attrDefinitions;
                    }
                    else
                    {
                        // An explicit empty list, so an empty result can be told apart from a
                        // failed parse, which leaves the value null.
                        this.ParsedResponseValue = new List<IAttributeDefinition>(0);
                    }
                }
                catch (Exception e)
                {
                    // A failure while converting any single entry discards the whole list, since
                    // AddRange never completes.
                    this.ResponseParseException = e;
                }
                finally
                {
                    this.ClearResponseCache();
                }
            }

            this.ResponseParsingIsComplete = true;
        }

        public void ClearResponseParsedCache()
        {
            this.ResponseParsingIsComplete = false;
            this.ParsedResponseValue       = null;
        }

        #endregion
    }
}
