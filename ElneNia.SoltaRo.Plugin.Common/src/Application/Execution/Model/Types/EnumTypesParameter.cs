/*
 * Two parameter enums whose first members, Static and None, are each type's default value 0.
 */
namespace ElneNia.SoltaRo.Plugin.Common.Application.Execution.Model.Types
{
    public enum ParameterType
    {
        Static,
        Array,
        Variable
    }

    public enum ParameterVariableType
    {
        None,
        Values,
        Image,
        ChartName
    }

}
