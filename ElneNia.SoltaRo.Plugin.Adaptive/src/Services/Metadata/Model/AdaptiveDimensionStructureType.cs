namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model;

/// <summary>
/// Zero is None, so an unset structure is neither flat nor a hierarchy.
/// </summary>
public enum AdaptiveDimensionStructureType
{
    None = 0,
    Flat,
    Hierarchy,
    // The access rules dialog's name for a hierarchy.
    BalancedTree = Hierarchy,
}
