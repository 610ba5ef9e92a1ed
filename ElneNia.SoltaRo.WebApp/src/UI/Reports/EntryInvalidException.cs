namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;

/// <summary>
/// A journal entry that is invalid, or references items the user may not see, was asked to be opened.
/// </summary>
public class EntryInvalidException : Exception
{
  public EntryInvalidException(string message) : base(message) {}
}
