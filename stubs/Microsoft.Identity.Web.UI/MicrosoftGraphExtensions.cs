// Stand-in for the Microsoft Graph extension of Microsoft.Identity.Web: AddMicrosoftGraph registers a GraphServiceClient
// whose bearer tokens come from the served ITokenAcquisition for the signed-in user.
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Graph;
using Microsoft.Kiota.Abstractions.Authentication;

namespace Microsoft.Identity.Web
{
    public static class MicrosoftGraphExtensions
    {
        /// <summary>
        /// Registers a scoped GraphServiceClient. The section gives BaseUrl (default the Graph v1.0 endpoint) and Scopes
        /// (space separated, default user.read).
        /// </summary>
        public static MicrosoftIdentityAppCallsWebApiAuthenticationBuilder AddMicrosoftGraph(
            this MicrosoftIdentityAppCallsWebApiAuthenticationBuilder builder, IConfigurationSection configurationSection)
        {
            var baseUrl = configurationSection["BaseUrl"] ?? "https://graph.microsoft.com/v1.0";
            var scopes = (configurationSection["Scopes"] ?? "user.read").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            builder.Services.AddScoped(provider => new GraphServiceClient(
                new BaseBearerTokenAuthenticationProvider(new TokenAcquisitionAccessTokenProvider(provider.GetRequiredService<ITokenAcquisition>(), scopes, new Uri(baseUrl).Host)),
                baseUrl));
            return builder;
        }

        /// <summary>Gets a user token for the scopes from ITokenAcquisition, for requests to the Graph host only.</summary>
        private sealed class TokenAcquisitionAccessTokenProvider : IAccessTokenProvider
        {
            private readonly ITokenAcquisition _tokenAcquisition;
            private readonly string[] _scopes;

            public TokenAcquisitionAccessTokenProvider(ITokenAcquisition tokenAcquisition, string[] scopes, string host)
            {
                _tokenAcquisition = tokenAcquisition;
                _scopes = scopes;
                AllowedHostsValidator = new AllowedHostsValidator(new[] { host });
            }

            public AllowedHostsValidator AllowedHostsValidator { get; }

            public Task<string> GetAuthorizationTokenAsync(Uri uri, Dictionary<string, object> additionalAuthenticationContext = null, CancellationToken cancellationToken = default) =>
                AllowedHostsValidator.IsUrlHostValid(uri) ? _tokenAcquisition.GetAccessTokenForUserAsync(_scopes) : Task.FromResult(string.Empty);
        }
    }
}
