namespace ElneNia.SoltaRo.Framework.Data.Security
{
    /// <summary>
    /// The body of the app server's security/connect request.
    /// </summary>
    public class SoltaRoLoginRequestDto
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
