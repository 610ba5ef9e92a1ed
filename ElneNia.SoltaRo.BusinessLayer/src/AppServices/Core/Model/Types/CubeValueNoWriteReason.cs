/*
 * Reasons a cube cell cannot be written; zero, CanWrite, means writable.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Types;

public enum CubeValueNoWriteReason
{
    CanWrite = 0,
    NoAccess,
    RuleCalculated,
    Consolidated,
    Locked,
    Reserved,
    Error
}
