/*
 * Kinds of cube cell value: numeric, string or error; zero is Unknown.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Types;

public enum CubeValueType
{
    Unknown = 0,
    Numeric,
    String,
    Error
}
