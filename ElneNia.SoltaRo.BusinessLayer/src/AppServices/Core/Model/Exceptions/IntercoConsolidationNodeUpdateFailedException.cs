/*
 * Reports a failed update of an intercompany consolidation node, naming node ID and cube; the
 * overload with an exception wraps that cause and calls it an encountered error.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;

public class IntercoConsolidationNodeUpdateFailedException : Exception
{
  public IntercoConsolidationNodeUpdateFailedException(string cubeName, string nodeId) : base(
    $"Failed to update SoltaRo intercompany consolidation node '{nodeId}' for cube: '{cubeName}'.") {}

  public IntercoConsolidationNodeUpdateFailedException(Exception exception, string cubeName, string nodeId) : base(
    $"Encountered an error while trying to update SoltaRo intercompany consolidation node '{nodeId}' for cube: '{cubeName}'. Operation failed.",
    exception) {}
}
