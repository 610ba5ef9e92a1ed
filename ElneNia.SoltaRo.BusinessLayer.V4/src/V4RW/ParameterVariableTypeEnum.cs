/*
 * Variable kinds numbered implicitly: None 0, Values 1, Image 2, ChartName 3.
 */
namespace ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW;

public enum ParameterVariableTypeEnum
{
    None
    ,Values
    ,Image
    ,ChartName
}
