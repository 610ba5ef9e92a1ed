/*
 * Holds one parameter name and value pair, marked obsolete.
 */
namespace ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW.SaveModel;

[Obsolete] public class SaveRecipientLegacyAccessRuleModel
{
    public string ParameterName { get; set; }
    public string ParameterValue { get; set; }
}
