/*
 * Turns a REST response listing users into User objects bound to the task's connection. Each User
 * is built from an entry's Name, FriendlyName, Type and IsActive fields in the JSON "value" array.
 * Parsing runs only while the completion flag is false, and failures are stored in
 * ResponseParseException instead of being thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

using Newtonsoft.Json.Linq;

using ElneNia.Toolkit.Extensions;


namespace ElneNia.TM1.REST.Server.RESTUtils
{
    internal class AllUsersGetTask : RESTGetTaskBase, IResponseParseable<List<User>>, IHasResponseParseException
    {
        #region IResponseParsable Implementation

        public List<User> ParsedResponseValue { get; private set; }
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
                    // With the null-conditional and ?? false, a missing "value" property falls
                    // through to the empty-list branch instead of throwing.
                    if (responseObject[ "value" ]?.HasValues ?? false)
                    {
                        // Children() is enumerated here only to size the list, and enumerated
                        // again below to build the users.
                        var users = new List<User>(responseObject[ "value" ]?.Children().Count() ?? 0);

                        users.AddRange(responseObject[ "value" ]
                                                    ?.Children()
                                                     .Select(user => new User(this.Connection, user[ "Name" ].ToStringValue(), user[ "FriendlyName" ].ToStringValue(),
                                                                              user[ "Type" ].ToUserType(), true, user[ "IsActive" ].ToBoolValue())));

                        this.ParsedResponseValue = users;
                    }
                    else
                    {
                        this.ParsedResponseValue = new List<User>();
                    }
                }
                catch (Exception e)
                {
                    this.ResponseParseException = e;
                }
            }
            else if (!ResponseParsingIsComplete)
            {
                // When validation fails, only a 404 is handled. It leaves the result null, so
                // callers can tell "not found" apart from an empty user list, and it drops the
                // cached response.
                if (this.ResponseMessage?.StatusCode == HttpStatusCode.NotFound)
                {
                    this.ParsedResponseValue = null;
                    this.ClearResponseCache();
                }
            }

            // Set on every path, including failures, so later calls do nothing until
            // ClearResponseParsedCache resets the flag.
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
