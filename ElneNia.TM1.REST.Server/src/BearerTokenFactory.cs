/*
 * Exchanges an API key for a bearer token by posting a form-encoded grant request to the given
 * endpoint and deserializing the JSON reply into a TokenResponseDto. A non-success status code is
 * thrown as an exception that carries that code.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;

namespace ElneNia.TM1.REST.Server
{
  public static class BearerTokenFactory
  {
    public static async Task<TokenResponseDto> GetBearerToken(string tokenEndpointUrl, string apiKey, DelegatingHandler delegatingHandler, string grantType = "urn:ibm:params:oauth:grant-type:apikey")
    {
      // Disposing this client also disposes the supplied handler, so the handler cannot be reused
      // after the call.
      using (var httpClient = new HttpClient(delegatingHandler))
      {
        httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        httpClient.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue("ReportWORQ", "5.0"));
        var requestContent = new FormUrlEncodedContent(new Dictionary<string, string>()
        {
          { "grant_type", grantType },
          { "apikey", apiKey }
        });
        // No cancellation is possible, so the call waits until the server replies or the client's
        // default timeout elapses.
        var response = await httpClient.PostAsync(tokenEndpointUrl, requestContent, CancellationToken.None);
        if (response.IsSuccessStatusCode)
        {
          return JsonConvert.DeserializeObject<TokenResponseDto>(await response.Content.ReadAsStringAsync());
        }
        else throw new Exception($"Failed to retrieve a bearer token. Response code was: {response.StatusCode}.");
      }
    }
  }
}
