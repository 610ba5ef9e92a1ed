namespace ElneNia.SoltaRo.Framework.Data.Identity
{
    /// <summary>
    /// The bearer token the app server returns on security/connect.
    /// </summary>
    public class TokenDto
    {
        public string Token { get; set; }
    }
}
