/*
 * Runs a process over the REST API as a POST task: name/value parameters become a JSON body, and
 * the reply becomes a ProcessExecuteResponse holding a success flag and an error text. The batch
 * parses the request before ExecuteTask and the response after it, and ParseResponse reads only
 * the ResponseMessage and ResponseContent that the base class stored.
 */
using Newtonsoft.Json.Linq;
using ElneNia.Toolkit;
using ElneNia.TM1.REST.AdminHost.RESTUtils;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;


namespace ElneNia.TM1.REST.Server.RESTUtils
{
	internal class ProcessExecutePostTask : RESTPostTaskBase, IResponseParseable<ProcessExecuteResponse>, IHasResponseParseException, IRequestParseable<List<KeyValuePair<string, string>>>
	{
		public List<KeyValuePair<string, string>> RequestContent { get; set; }

		public void ParseToRequestBody()
		{
			// Replaces the empty default body from the base constructor, so the new content needs
			// its own JSON content type, which the next line sets.
			RequestBody = new StringContent(ParametersToJson(RequestContent));

			RequestBody.Headers.ContentType = new MediaTypeHeaderValue("application/json");
		}


		#region IRequestParseable implementation

		public string RequestParsedContent { get; private set; }
		public bool RequestParsingIsComplete { get; private set; }
		public Exception RequestParseException { get; private set; }

		public void ClearRequestParsedCache()
		{
			RequestParsingIsComplete = false;
			RequestParsedContent = null;
		}

		#endregion IRequestParseable implementation


		#region IResponseParseable implementation
		public void ParseResponse()
		{
			// Runs at most once until ClearResponseParsedCache; the flag below is set even when
			// parsing throws, so a failed parse is not retried.
			if (!ResponseParsingIsComplete)
			{
				try
				{
					// Success means a completed response with a 2xx status, as the base
					// ValidateTask decides.
					if (ValidateTask())
					{
						ParsedResponseValue = new ProcessExecuteResponse(true, null);
					}
					else if (ResponseContent != null)
					{
						JObject resultData = JObject.Parse(ResponseContent);
                        // A body that is not JSON or has no error object throws here; the catch
                        // stores that exception and leaves ParsedResponseValue unset.
                        ParsedResponseValue = new ProcessExecuteResponse(false, "Error running process: " + StringConversion.ToStringValue(resultData["error"]["code"], null) + " - " + StringConversion.ToStringValue(resultData["error"]["message"], null));
                    }
					else
					{
						// No body and no response message gives the general failure.
						if (ResponseMessage?.StatusCode == HttpStatusCode.NotFound)
						{
							ParsedResponseValue = new ProcessExecuteResponse(false, "The specified process does not exist.");
						}
						else
						{
							ParsedResponseValue = new ProcessExecuteResponse(false, "Process did not run successfully; no additional error information provided.");
						}
					}
				}
				catch (Exception ex)
				{
					ResponseParseException = ex;
				}
			}

			ResponseParsingIsComplete = true;
		}

		public ProcessExecuteResponse ParsedResponseValue { get; private set; }
		public bool ResponseParsingIsComplete { get; private set; }
		public Exception ResponseParseException { get; private set; }

		public void ClearResponseParsedCache()
		{
			ResponseParsingIsComplete = false;
			ParsedResponseValue = null;
		}

		#endregion IResponseParseable implementation


		/// <summary>
		/// Builds {"Parameters":[{"Name":k,"Value":v},...]} in list order; for [("p1","A")] that is
		/// {"Parameters":[{"Name":"p1","Value":"A"}]}, and an empty list gives an empty array.
		/// </summary>
		private string ParametersToJson(List<KeyValuePair<string, string>> parameters)
		{
			JArray jsonParametersList = new JArray();
			JObject jsonParameters = new JObject();
			
			foreach (KeyValuePair<string, string> param in parameters)
			{
				// Assigning members through dynamic adds JSON properties named Name and Value to
				// the object.
				dynamic singleParam = new JObject();
				singleParam.Name = param.Key;
				singleParam.Value = param.Value;
				jsonParametersList.Add(singleParam);
			}

			jsonParameters["Parameters"] = jsonParametersList;

			return jsonParameters.ToString();
		}
	}
}
