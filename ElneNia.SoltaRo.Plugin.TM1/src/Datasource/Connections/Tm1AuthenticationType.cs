/*
 * Enumerates the authentication modes of a TM1 connection, each carrying a Display name used as
 * its readable label.
 */
using System.ComponentModel.DataAnnotations;

namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Connections;

public enum Tm1AuthenticationType
{
    [Display(Name = "None")]None,
    [Display(Name = "Self Hosted")]SelfHosted,
    [Display(Name = "IBM Cloud")]IBMCloud,
    [Display(Name = "AWS Cloud")]AWSCloud,
    [Display(Name = "AWS Cloud (MCSP)")]AWSCloudMCSP,
}
