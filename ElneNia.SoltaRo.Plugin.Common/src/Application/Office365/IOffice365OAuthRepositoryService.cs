/*
 * Stores OAuth2 tokens under a name, plus the Graph auth settings. OnTokenUpdated passes no
 * arguments, so listeners must read the tokens again with GetToken.
 */
using System;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Office365
{
    public interface IOffice365OAuthRepositoryService
    {
        event Action OnTokenUpdated;

        Oauth2Token GetToken(string name);
        void ClearToken(string name);
        void UpdateToken(string name, Oauth2Token token);
        GraphAuthSettings GetGraphAuthSettings();
        bool TokenExists(string name);
        void SetGraphAuthSettings(GraphAuthSettings auth2Settings);
    }
}
