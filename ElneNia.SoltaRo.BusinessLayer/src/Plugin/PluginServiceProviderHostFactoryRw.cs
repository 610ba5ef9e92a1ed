/*
 * Hands out a new PluginServiceProviderHostRw on each call, built from this factory's service
 * provider.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using ElneNia.SoltaRo.Plugin.Common.Application;

namespace ElneNia.SoltaRo.BusinessLayer.Plugin;

public class PluginServiceProviderHostFactoryRw : IPluginServiceProviderHostFactoryRw
{
    private readonly IServiceProvider _serviceProvider;

    public PluginServiceProviderHostFactoryRw(IServiceProvider serviceProvider)
    {
        _serviceProvider = serviceProvider;
    }

    public IPluginServiceProviderHostRw GetPluginServiceProviderHost(ILogger logger = null)
    {
        // Without a logger argument it falls back to the ILogger from DI, which is null when none
        // is registered.
        return new PluginServiceProviderHostRw(_serviceProvider, logger ?? _serviceProvider.GetService<ILogger>());
    }
}
