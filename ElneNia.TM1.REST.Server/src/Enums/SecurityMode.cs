namespace ElneNia.TM1.REST.Server.Enums;

/// <summary>
///     The security mode set on the TM1 Server
/// </summary>
public enum SecurityMode
{
    /// <summary>
    ///     Basic Security Mode. (UserName/Password)
    /// </summary>
    Basic = 1,

    /// <summary>
    ///     Integrated LDAP Security Mode (Windows Authentication)
    /// </summary>
    Integrated = 2,

    /// <summary>
    ///     Mixed LDAP Security Mode (UserName/Password)
    /// </summary>
    Mixed = 3,

    /// <summary>
    ///     CAM (Cognos Access Manager) Security Mode
    /// </summary>
    CAM = 4
}
