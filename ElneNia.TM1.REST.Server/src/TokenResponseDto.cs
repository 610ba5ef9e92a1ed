/*
 * Maps a JSON token response onto properties, using Newtonsoft.Json names such as access_token and
 * expires_in. The expiration field passes through EpochConverter into a DateTimeOffset, while
 * expires_in stays a plain count of seconds.
 */
using System;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using ElneNia.TM1.REST.Server.RESTUtils;

namespace ElneNia.TM1.REST.Server
{
    public class TokenResponseDto
    {
        [JsonProperty("access_token")]
        public string AccessToken { get; set; }
        
        [JsonProperty("refresh_token")]
        public string RefreshToken { get; set; }
        
        /// <summary>
        /// Declared as int, so the JSON value must convert to a 32-bit integer for deserialization
        /// to succeed.
        /// </summary>
        [JsonProperty("ims_user_id")]
        public int ImsUserId { get; set; }
        
        [JsonProperty("token_type")]
        public string TokenType { get; set; }
        
        [JsonProperty("expires_in")]
        public int ExpiresInSeconds { get; set; }
        
        [JsonProperty("expiration"), JsonConverter(typeof(RESTUtils.EpochConverter))]
        public DateTimeOffset ExpirationTime { get; set; }
        
        [JsonProperty("scope")]
        public string Scope { get; set; }
    }
}
