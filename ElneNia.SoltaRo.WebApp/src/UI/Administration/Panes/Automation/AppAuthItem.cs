/*
 * Pairs an authentication type with its enum name as a value string and its display name text.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Authentication;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.WebApp.UI.Administration.Panes.Automation;

public class AppAuthItem
{
    public string AuthValue => AuthEnum.ToString();

    public string AuthDisplayName => EnumUtils.GetDisplayName(AuthEnum);

    public AuthenticationType AuthEnum { get; set; }
}
