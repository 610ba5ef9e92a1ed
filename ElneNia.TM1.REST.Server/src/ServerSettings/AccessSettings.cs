/*
 * Groups the access-related server settings, covering network, authentication, SSL, CAM, LDAP,
 * CAPI and HTTP, into one object. The constructor creates every section, so a new instance has no
 * null section unless a caller later assigns null.
 */
namespace ElneNia.TM1.REST.Server.ServerSettings
{
    [SupportedVersionSpan( Start = "11.0.00000.918" )]
    public class AccessSettings
    {
        public AccessSettings()
        {
            Network = new NetworkSettings();
            Authentication = new AuthenticationSettings();
            SSL = new SSLSettings();
            CAM = new CAMSettings();
            LDAP = new LDAPSettings();
            CAPI = new CAPISettings();
            HTTP = new HTTPSettings();
        }

        // Access defined here: https://www.ibm.com/support/knowledgecenter/en/SSD29G_9.5.2
        public NetworkSettings Network { get; set; }
        public AuthenticationSettings Authentication { get; set; }
        public SSLSettings SSL { get; set; }
        public CAMSettings CAM { get; set; }
        public LDAPSettings LDAP { get; set; }
        public CAPISettings CAPI { get; set; }
        public HTTPSettings HTTP { get; set; }
    }
}
