/*
 * Dimension kinds with explicit values 0 to 8; Accounts, not a None member, is the zero default.
 */
namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model;

public enum AdaptiveDimensionType
{
    Accounts = 0,
    Versions = 1,
    Levels = 2,
    Time = 3,
    Currencies = 4,
    Custom = 5,
    AccountAttribute = 6,
    LevelAttribute = 7,
    DimensionAttribute = 8,
}
