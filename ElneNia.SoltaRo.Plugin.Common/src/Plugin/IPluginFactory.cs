/*
 * Plugin entry point. RegisterHostedServices adds to an IServiceCollection, and anything added
 * after the IServiceProvider given to CreateServiceProvider has been built is not seen by that
 * provider.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin
{
    public interface IPluginFactory
    {
        string PluginName { get; }
        IPluginServiceProvider CreateServiceProvider(IServiceProvider serviceProvider, ILogger logger);
        void RegisterHostedServices(IServiceCollection services);
    }
}
