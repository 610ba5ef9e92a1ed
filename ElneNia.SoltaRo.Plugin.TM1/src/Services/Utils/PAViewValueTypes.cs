/*
 * Enumerates value categories: numeric, string, member label, top-corner whitespace, error.
 */
namespace ElneNia.SoltaRo.Plugin.TM1.Services.Utils
{
    public enum PAViewValueTypes
    {
        NumericValue,
        StringValue,
        MemberLabel,
        TopCornerWhiteSpace,
        ErrorValue
    }
}
