// The rounding choices of a report sheet that the label captions read.
namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.Extensions;

public static class SheetSpec
{
    /// <summary>
    /// A report's rounding is a power of ten (AdaptiveReport.GetRoundToDivisor), so each member is
    /// the exponent of its divisor.
    /// </summary>
    public enum RoundToEnum
    {
        NEAREST = 0,
        CurrencyInHundreds = 2,
        CurrencyInThousands = 3,
        CurrencyInTenThousands = 4,
        CurrencyInHundredThousands = 5,
        CurrencyInMillions = 6,
        CurrencyInTenMillions = 7,
        CurrencyInHundredMillions = 8,
        CurrencyInBillions = 9,
    }
}
