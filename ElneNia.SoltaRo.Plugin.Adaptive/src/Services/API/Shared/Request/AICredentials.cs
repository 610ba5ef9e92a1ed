/*
 * Supplies the credentials element of a call. Each property becomes an attribute, and Instance is
 * written under the name instanceCode.
 */
using System.Xml.Serialization;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Request;
public class AICredentials
{
    [XmlAttribute("login")]
    public string Login { get; set; }
    [XmlAttribute("token")]
    public string Token { get; set; }
    [XmlAttribute("password")]
    public string Password { get; set; }
    [XmlAttribute("locale")]
    public string Locale { get; set; }
    [XmlAttribute("instanceCode")]
    public string Instance { get; set; }
}
