/*
 * Parameter kinds, implicitly numbered 0 to 8, plus Obsolete fixed at 99.
 */
namespace ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW.SaveModel.Types;

public enum ParameterType
{
    Static,
    Subset,
    MDX,
    List,
    AIDimension,
    AIAttribute,
    PADimension,
    None,
    Variable,
    Obsolete = 99
}
