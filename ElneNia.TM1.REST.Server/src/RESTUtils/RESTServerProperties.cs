namespace ElneNia.TM1.REST.Server.RESTUtils;

/// <summary>
/// TM1 REST server properties.
/// </summary>
public class RESTServerProperties
{
   ///<summary>
   /// RESTServerProperties constructor.
   /// </summary>
   private RESTServerProperties()
   { }
   /// <summary>
   /// Constructor.
   /// </summary>
   public RESTServerProperties
   (
      string version,
      string name,
      uint port,
      uint clientPort,
      uint restPort,
      bool useSsl,
      string packageName,
      string servicePrincipalName,
      ServerAuthenticationMode securityMode,
      string camUri,
      uint camPassportInterval
   ) : this()
   {
      ProductVersion = Version.TryParse(version, out var theVersion) ? theVersion : new Version(10, 2, 2, 0);
      Name = name;
      NonRestServerPortNumber = port;
      NonRestClientPortNumber = clientPort;
      RestPortNumber = restPort;
      UseSsl = useSsl;
      SecurityPackageName = packageName;
      ServicePrincipalName = servicePrincipalName;
      SecurityMode = securityMode;
      CamUri = camUri;
      // All values are stored as given; only the version is parsed or defaulted.
      CamPingPassportInterval = camPassportInterval;
   }
   /// <summary>
   /// The TM1 server version.
   /// </summary>
   public Version ProductVersion { get; }
   /// <summary>
   /// The name of the TM1 REST server.
   /// </summary>
   public string Name { get; }
   /// <summary>
   /// The non-REST server binding port number for client connections.
   /// </summary>
   public uint NonRestServerPortNumber { get; }
   /// <summary>
   /// The non-REST client communications port number.
   /// </summary>
   public uint NonRestClientPortNumber { get; }
   /// <summary>
   /// REST server communications port number.
   /// </summary>
   public uint RestPortNumber { get; }
   /// <summary>
   /// Checks if the TM1 server uses SSL certificates to secure communications.
   /// </summary>
   public bool UseSsl { get; }
   /// <summary>
   /// The name of the authentication package used with client connections.
   /// </summary>
   public string SecurityPackageName { get; }
   /// <summary>
   /// The service principal name.
   /// </summary>
   public string ServicePrincipalName { get; }
   /// <summary>
   /// The TM1 REST server security mode.
   /// </summary>
   public ServerAuthenticationMode SecurityMode { get; }
   /// <summary>
   /// The CAM authentication URI.
   /// </summary>
   public string CamUri { get; }
   /// <summary>
   /// The CAM passport ping interval.
   /// </summary>
   public uint CamPingPassportInterval { get; }
}
