/*
 * Reports a failed deletion of an intercompany consolidation node, naming node ID and cube; the
 * overload with an exception wraps that cause and calls it an encountered error.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;

public class IntercoConsolidationNodeDeleteFailedException : Exception
{
  public IntercoConsolidationNodeDeleteFailedException(string cubeName, string nodeId) : base(
    $"Failed to delete SoltaRo intercompany consolidation node '{nodeId}' for cube: '{cubeName}'.") {}

  public IntercoConsolidationNodeDeleteFailedException(Exception exception, string cubeName, string nodeId) : base(
    $"Encountered an error while trying to delete SoltaRo intercompany consolidation node '{nodeId}' for cube: '{cubeName}'. Operation failed.",
    exception) {}
}
