namespace ElneNia.SoltaRo.Plugin.TM1.Services.TupleQuery
{
    /// <summary>
    /// How many tuples of a batch hold one member (by qualified name) in one dimension.
    /// </summary>
    public record ElementOccurrence(int DimIdx, string QualifiedName, int Occurrences);
}
