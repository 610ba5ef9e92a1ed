/*
 * Builds display text for intercompany tolerance settings and the number formatting used by the
 * elimination views. Both formatting helpers start from the invariant-culture text and replace it
 * with the requested format, keeping that fallback if formatting throws.
 */
using ElneNia.SoltaRo.Framework.Data.Interco;
using System.Globalization;

namespace ElneNia.SoltaRo.WebApp.UI.Eliminations.Utils
{
    public static class EliminationsUtils
    {
        /// <summary>
        /// Null settings or an unknown tolerance type give an empty string. For the combined type,
        /// Tolerance1 is shown as an absolute value and Tolerance2 as a percentage. For example, 5
        /// and 0.02 with format N2 give "Absolute: 5.00, followed by Percentage: 2.00" with the
        /// current culture's percent sign, because P2 multiplies by 100.
        /// </summary>
        public static string GetToleranceDescription(IntercoToleranceSettingsDto settings, string defaultNumericFormat)
        {
            if (settings == null)
            {
                return "";
            }
            switch (settings.ToleranceType)
            {
                case IntercoToleranceType.Absolute:
                    return "Absolute: " + EliminationsUtils.GetFormattedValue(settings.Tolerance1, defaultNumericFormat);
                case IntercoToleranceType.Percentage:
                    return "Percentage: " + EliminationsUtils.GetFormattedPercentageValue(settings.Tolerance1);
                case IntercoToleranceType.AbsoluteTestPercentage:
                    return "Absolute: " + EliminationsUtils.GetFormattedValue(settings.Tolerance1, defaultNumericFormat) + ", followed by Percentage: " + EliminationsUtils.GetFormattedPercentageValue(settings.Tolerance2);
                default:
                    return "";
            }
        }

        public static string GetFormattedValue(double value, string numericFormat)
        {
            string formattedValue = value.ToString(CultureInfo.InvariantCulture);
            try
            {
                formattedValue = value.ToString(numericFormat);
            }
            catch
            {

            }
            return formattedValue;
        }

        public static string GetFormattedPercentageValue(double value)
        {
            string formattedValue = value.ToString(CultureInfo.InvariantCulture);
            try
            {
                formattedValue = value.ToString("P2");
            }
            catch
            {

            }
            return formattedValue;
        }
    }
}
