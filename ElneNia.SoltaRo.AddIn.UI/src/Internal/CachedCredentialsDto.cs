/*
 * Holds a user name and a password as a plain data object.
 */
namespace ElneNia.SoltaRo.AddIn.UI.Internal
{
    public class CachedCredentialsDto
    {
        public string UserName { get; set; }
        public string Password { get; set; }
    }
}
