/*
 * Holds the access token read from a token response's JSON.
 */
using Newtonsoft.Json;

namespace ElneNia.TM1.REST.Server
{
  public class TokenResponseDto
  {
    /// <summary>
    /// Newtonsoft maps the JSON field access_token onto this property.
    /// </summary>
    [JsonProperty("access_token")]
    public string AccessToken { get; set; }
  }
}
