/*
 * Factory whose CreateInstance supplies an IRuntimeJobCreatorV5 to callers.
 */
namespace ElneNia.SoltaRo.BusinessLayer.Execution.Generation;

public interface IRuntimeJobCreatorFactory
{
    IRuntimeJobCreatorV5 CreateInstance();
}
