/*
 * Supplies a plugin service provider host; the logger parameter defaults to null.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application;

namespace ElneNia.SoltaRo.BusinessLayer.Plugin;

public interface IPluginServiceProviderHostFactory
{
    IPluginServiceProviderHost GetPluginServiceProviderHost(ILogger logger = null);
}
