/*
 * Contract for reading, replacing, resetting and checking the stored access token;
 * AccessTokenService implements it.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.API.AccessToken
{
    public interface IAccessTokenService
    {
        public string GetAccessToken();
        public void SetAccessToken(string value);
        public void CheckToken(string token);
        public bool TokenMatches(string token);
        public void Reset();
    }
}
