/*
 * Hands out a new PluginServiceProviderHost on each call, sharing this factory's service provider.
 * Each host builds its own provider list.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application;

namespace ElneNia.SoltaRo.BusinessLayer.Plugin;

public class PluginServiceProviderHostFactory : IPluginServiceProviderHostFactory
{
    private readonly IServiceProvider _serviceProvider;

    public PluginServiceProviderHostFactory(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public IPluginServiceProviderHost GetPluginServiceProviderHost(ILogger logger = null)
    {
        // Without a logger argument it falls back to the ILogger from DI. GetService yields null
        // when none is registered.
        return new PluginServiceProviderHost(_serviceProvider, logger ?? _serviceProvider.GetService<ILogger>());
    }
}
