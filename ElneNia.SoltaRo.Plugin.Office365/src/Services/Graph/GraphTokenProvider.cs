/*
 * Supplies bearer tokens for Microsoft Graph to Kiota's authentication layer. For each request, it
 * fetches the "graph" token from the Office 365 service factory and returns its AccessTokenNew
 * value, ignoring the request uri and any extra context.
 */
using Microsoft.Graph;
using ElneNia.SoltaRo.Plugin.Common.Application.Office365;
using Microsoft.Kiota.Abstractions.Authentication;

namespace ElneNia.SoltaRo.Plugin.Office365.Services.Graph;

public class GraphTokenProvider : IAccessTokenProvider
{
    private readonly IOffice365ServiceFactory _office365ServiceFactory;

    public GraphTokenProvider(IOffice365ServiceFactory office365ServiceFactory)
    {
        _office365ServiceFactory = office365ServiceFactory;
    }

    // This is the method that will be called to get the token
    public async Task<string> GetAuthorizationTokenAsync(Uri uri, Dictionary<string, object> additionalAuthenticationContext = null, CancellationToken cancellationToken = default)
    {
        var token =await _office365ServiceFactory.GetToken("graph");

        return token.AccessTokenNew;
    }

    public AllowedHostsValidator AllowedHostsValidator
    {
        get;
    }
}
