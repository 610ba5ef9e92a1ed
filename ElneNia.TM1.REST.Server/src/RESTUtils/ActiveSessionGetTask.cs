using System.Net;
using Newtonsoft.Json.Linq;

namespace ElneNia.TM1.REST.Server.RESTUtils;

/// <summary>
/// GET /ActiveSession REST API task.
/// </summary>
internal class ActiveSessionGetTask : RESTGetTaskBase, IResponseParseable<System.Tuple<bool, long>>, IHasResponseParseException
{
   /// <summary>
   /// Constructor.
   /// </summary>
   public ActiveSessionGetTask() : base()
   { }

   /// <summary>
   /// The parsed response value.
   /// </summary>
   public System.Tuple<bool, long> ParsedResponseValue { get; private set; }

   /// <summary>
   /// Indicates if the response object has been parsed.
   /// </summary>
   public bool ResponseParsingIsComplete { get; private set; }

   /// <summary>
   /// Exception captured when parsing response.
   /// </summary>
   public Exception ResponseParseException { get; private set; }

   /// <summary>
   /// Parses the response from retrieving active session information.
   /// </summary>
   public void ParseResponse()
   {
      // On success the tuple holds true and the session ID, with 0 when ID is missing or not an
      // integer.
      if (ValidateTask() && !ResponseParsingIsComplete)
      {
         try
         {
            var responseObject = JObject.Parse(ResponseContent);
            ParsedResponseValue = new System.Tuple<bool, long>(true, responseObject["ID"].ToLongValue());
         }
         catch (Exception ex)
         {
            ResponseParseException = ex;
         }
      }
      else
      {
         if (!ResponseParsingIsComplete)
         {
            // A 404 means no active session, giving false and 0; other failures leave
            // ParsedResponseValue null.
            if (ResponseMessage?.StatusCode == HttpStatusCode.NotFound)
            {
               ParsedResponseValue = new System.Tuple<bool, long>(false, default);
               ClearResponseCache();
            }
         }
      }
      // Set even after a parse failure, so parsing is not retried until ClearResponseParsedCache
      // is called.
      ResponseParsingIsComplete = true;
   }

   /// <summary>
   /// Clears parsed response properties.
   /// </summary>
   public void ClearResponseParsedCache()
   {
      ResponseParsingIsComplete = false;
      ParsedResponseValue = null;
   }
}
