/*
 * Two enums: input account data kinds and tier expansion modes, each with None as zero.
 */
namespace ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Calculation.Formulas.Types;

public enum AIInputDataType
{
    None = 0,
    CubeAccount,
    StandardAccount,
}

public enum AITierExpansionTypeEnum
{
    None = 0, 
    Children,
    Descendants,
    Leaf
}
