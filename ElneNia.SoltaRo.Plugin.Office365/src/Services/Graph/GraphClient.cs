/*
 * Lazily builds one Microsoft Graph SDK client per instance and caches it. Requests are
 * authenticated with bearer tokens from a GraphTokenProvider built on the injected Office 365
 * service factory, and subclasses reach the client through the protected Client property.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Office365;
using Microsoft.Graph;
using Microsoft.Kiota.Abstractions.Authentication;

namespace ElneNia.SoltaRo.Plugin.Office365.Services.Graph;
public class GraphClient
{
    private readonly IOffice365ServiceFactory _office365ServiceFactory;

    /// <summary>
    /// The Graph service root every client of this plug-in calls; the start may point it elsewhere.
    /// </summary>
    public static string GraphBaseUrl { get; set; } = "https://graph.microsoft.com/v1.0";

    private GraphServiceClient? _graphClient;
    protected GraphServiceClient Client 
    {
        get { return GetClient(); }
    }

    internal GraphClient(IOffice365ServiceFactory office365ServiceFactory)
    {
        _office365ServiceFactory = office365ServiceFactory;

    }

    private GraphServiceClient GetClient()
    {
        if(_graphClient == null)
        {
            // GraphBaseUrl is read only here, on first use, so changing it later has no effect on
            // a client this instance has already built.
            _graphClient = new GraphServiceClient(new BaseBearerTokenAuthenticationProvider(new GraphTokenProvider(_office365ServiceFactory)), GraphBaseUrl);
        }
            
        return _graphClient;
    }


}
