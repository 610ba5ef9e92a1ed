/*
 * Signals a failed configuration write to the SoltaRo database, with an optional cube name and an
 * optional cause.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;

public class ConfigurationUpdateException : Exception
{
    public ConfigurationUpdateException()
        : base("Unable to update configuration in the SoltaRo database.")
    {
    }

    public ConfigurationUpdateException(string cubeName)
        : base($"Unable to update configuration in the SoltaRo database for cube: '{cubeName}'.")
    {
    }

  /// <summary>
  /// Appends the cause's message after a colon and keeps the cause as InnerException; the last
  /// overload does the same with the cube name added.
  /// </summary>
  public ConfigurationUpdateException(Exception exception)
    : base($"Unable to update configuration in the SoltaRo database: {exception.Message}", exception)
  {
  }

    public ConfigurationUpdateException(Exception exception, string cubeName)
        : base($"Unable to update configuration in the SoltaRo database for cube '{cubeName}': {exception.Message}",
            exception)
    {
    }
}
