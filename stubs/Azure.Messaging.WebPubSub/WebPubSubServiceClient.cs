// Stand-in for Azure.Messaging.WebPubSub: the hub client that 005's cloud event service calls. It
// signs a short-lived access token with the hub's access key (HS256), gives the websocket URI that
// a client connects to, and posts a text message to every connection of the hub over the service's
// REST route. The Azure service itself can't be had here; the endpoint is the caller's setting.
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Azure.Messaging.WebPubSub
{
    public class WebPubSubServiceClientOptions
    {
        public enum ServiceVersion
        {
            V2021_10_01 = 1
        }

        public WebPubSubServiceClientOptions(ServiceVersion version = ServiceVersion.V2021_10_01)
        {
            Version = version;
        }

        internal ServiceVersion Version { get; }

        internal string ApiVersion => Version switch
        {
            ServiceVersion.V2021_10_01 => "2021-10-01",
            _ => throw new NotSupportedException(Version.ToString())
        };
    }

    public class WebPubSubServiceClient
    {
        private static readonly HttpClient Http = new HttpClient();
        private readonly Uri _endpoint;
        private readonly string _hub;
        private readonly AzureKeyCredential _credential;
        private readonly WebPubSubServiceClientOptions _options;

        public WebPubSubServiceClient(Uri endpoint, string hub, AzureKeyCredential credential, WebPubSubServiceClientOptions options)
        {
            _endpoint = endpoint ?? throw new ArgumentNullException(nameof(endpoint));
            _hub = hub ?? throw new ArgumentNullException(nameof(hub));
            _credential = credential ?? throw new ArgumentNullException(nameof(credential));
            _options = options ?? new WebPubSubServiceClientOptions();
        }

        /// <summary>The websocket URI of the hub with an access token valid for one hour.</summary>
        public Task<Uri> GetClientAccessUriAsync()
        {
            var clientUrl = new Uri(_endpoint, $"client/hubs/{Uri.EscapeDataString(_hub)}").ToString();
            var token = CreateToken(clientUrl, TimeSpan.FromHours(1));
            var scheme = _endpoint.Scheme == Uri.UriSchemeHttp ? "ws" : "wss";
            var builder = new UriBuilder(clientUrl) { Scheme = scheme, Port = _endpoint.IsDefaultPort ? -1 : _endpoint.Port, Query = "access_token=" + Uri.EscapeDataString(token) };
            return Task.FromResult(builder.Uri);
        }

        /// <summary>Sends the text to every connection of the hub.</summary>
        public async Task SendToAllAsync(string content)
        {
            var url = new Uri(_endpoint, $"api/hubs/{Uri.EscapeDataString(_hub)}/:send").ToString();
            using var request = new HttpRequestMessage(HttpMethod.Post, url + "?api-version=" + _options.ApiVersion)
            {
                Content = new StringContent(content ?? string.Empty, Encoding.UTF8, "text/plain")
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", CreateToken(url, TimeSpan.FromMinutes(5)));
            using var response = await Http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
            {
                throw new RequestFailedException((int)response.StatusCode, $"Web PubSub send failed: {(int)response.StatusCode} {response.ReasonPhrase}");
            }
        }

        private string CreateToken(string audience, TimeSpan lifetime)
        {
            var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            var header = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = "HS256", typ = "JWT" }));
            var payload = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { aud = audience, iat = now, exp = now + (long)lifetime.TotalSeconds }));
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(_credential.Key));
            var signature = Base64Url(hmac.ComputeHash(Encoding.ASCII.GetBytes(header + "." + payload)));
            return header + "." + payload + "." + signature;
        }

        private static string Base64Url(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
}
