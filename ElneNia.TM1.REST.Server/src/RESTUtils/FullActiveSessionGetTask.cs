using System;
using System.Net;

using Newtonsoft.Json.Linq;

using ElneNia.TM1.REST.Server.RESTResponse;
using ElneNia.Toolkit.Extensions;
using ElneNia.Toolkit.Utils;


namespace ElneNia.TM1.REST.Server.RESTUtils;

/// <inheritdoc />
/// This workaround is required, because logging in through admin server requires a username and password,
/// which is not available through the TM1 connection object. The returned object is also detailed enough to create a user object skeleton,
/// so there's no need for another task to subload the user object as well.
internal class FullActiveSessionGetTask : RESTGetTaskBase, IResponseParseable<Session>, IHasResponseParseException
{
    #region Properties

    /// <summary>
    /// Hides the base value; the parsed session carries its user, so no second request is needed.
    /// </summary>
    public new Session ParsedResponseValue { get; private set; }

    public new bool ResponseParsingIsComplete { get; private set; }

    public new Exception ResponseParseException { get; private set; }

    #endregion Properties

    #region Override Methods

    /// <summary>
    /// Parses at most once per reply; a failed parse is stored in ResponseParseException and still
    /// marks parsing complete.
    /// </summary>
    public new void ParseResponse()
    {
        // Validate response
        if (ValidateTask() && !ResponseParsingIsComplete)
        {
            try
            {
                JObject responseData = JObject.Parse(ResponseContent);
                User user = null;

                // The User key can be absent, in which case the session is built with a null user.
                if (responseData.ContainsKey(@"User"))
                {
                    // The fifth argument is passed as true for every user built from a session
                    // reply; the rest come from the nested User object.
                    user = new User(Connection,
                                    responseData[@"User"][@"Name"].ToStringValue(),
                                    responseData[@"User"][@"FriendlyName"].ToStringValue(),
                                    responseData[@"User"][@"Type"].ToUserType(),
                                    true,
                                    responseData[@"User"][@"IsActive"].ToBoolValue());
                }

                ParsedResponseValue = new Session(Connection,
                                                  responseData[@"ID"].ToLongValue(),
                                                  responseData[@"Context"].ToStringValue(),
                                                  user);
            }
            catch (Exception ex)
            {
                ResponseParseException = ex;
            }
        }
        else if (!ResponseParsingIsComplete)
        {
            // Only a 404 drops the cached reply here; other failed statuses leave it in place.
            if (ResponseMessage?.StatusCode == HttpStatusCode.NotFound)
            {
                ParsedResponseValue = null;
                ClearResponseCache();
            }
        }

        ResponseParsingIsComplete = true;
    }

    public new void ClearResponseParsedCache()
    {
        ResponseParsingIsComplete = false;
        ParsedResponseValue = null;
    }

    #endregion
}
