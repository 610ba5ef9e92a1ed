namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;

/// <summary>
/// The journal entry does not exist in the cube's journals.
/// </summary>
public class EntryNotFoundException : Exception
{
  public EntryNotFoundException(string entryNumber) : base($"The journal entry '{entryNumber}' could not be found.") {}
}
