/*
 * Same shape as IPluginServiceProviderHostFactory but returns IPluginServiceProviderHostRw; logger
 * defaults to null.
 */
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application;

namespace ElneNia.SoltaRo.BusinessLayer.Plugin;

public interface IPluginServiceProviderHostFactoryRw
{
    IPluginServiceProviderHostRw GetPluginServiceProviderHost(ILogger logger = null);
}
