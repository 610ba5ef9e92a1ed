/*
 * Options for uncategorized ids, numbered 0 to 2, with None at zero.
 */
namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata
{
    public enum UncategorizedIdTypeEnum
    {
        None = 0,
        IdStoredInMetadata,
        ParentIdUsedForDataQuery,
    }
}
