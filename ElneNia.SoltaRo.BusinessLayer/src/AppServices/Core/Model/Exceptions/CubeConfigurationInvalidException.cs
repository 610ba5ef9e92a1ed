namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Exceptions;

/// <summary>
/// The cube's SoltaRo configuration does not match the OLAP server or misses a required setting.
/// </summary>
public class CubeConfigurationInvalidException : Exception
{
  public CubeConfigurationInvalidException(string message) : base(message) {}
}
