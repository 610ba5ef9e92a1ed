/*
 * Lists how a number's unit is shown. Every member after None carries an upper-case,
 * underscore-separated EnumMember name, such as CURRENCY_CODE for CurrencyCode. None, the zero
 * value, keeps its own name.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Services.API.Model.Enums;

public enum DisplayType
{
    None,
    [System.Runtime.Serialization.EnumMember(Value = "CURRENCY_CODE")]
    CurrencyCode,
    [System.Runtime.Serialization.EnumMember(Value = "CURRENCY_SYMBOL")]
    CurrencySymbol,
    [System.Runtime.Serialization.EnumMember(Value = "CUSTOM_PREFIX")]
    CustomPrefix,
    [System.Runtime.Serialization.EnumMember(Value = "CUSTOM_SUFFIX")]
    CustomSuffix,
    [System.Runtime.Serialization.EnumMember(Value = "PERCENTAGE_SUFFIX")]
    PercentageSuffix,
}
