/*
 * Registers the Pigment plugin with the host. It names the plugin, builds its service provider
 * from the host's dependency container, and describes one connection type and one parameter type
 * together with their editor views and model types. It also rebuilds parameter values, either from
 * a saved SavePigmentValueModel or from an imported string that it routes to
 * PigmentValueModel.ParseImport. Both rebuild paths return null when the input does not belong to
 * Pigment.
 */
#region

using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using ElneNia.SoltaRo.Plugin.Common.Plugin;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;
using ElneNia.SoltaRo.Plugin.Pigment.Datasource.Connections;
using ElneNia.SoltaRo.Plugin.Pigment.Datasource.Connections.UI;
using ElneNia.SoltaRo.Plugin.Pigment.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Pigment.Datasource.Parameters.LiveModel.UI;
using ElneNia.SoltaRo.Plugin.Pigment.Datasource.Parameters.SaveModel;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.DependencyInjection;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.LiveModel;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Parameters.SaveModel;

#endregion

namespace ElneNia.SoltaRo.Plugin.Pigment.Plugin;

public class PigmentFactoryProvider :
	IPluginFactory,
	IPluginFactoryDatasource
{
	public string PluginName => "Pigment";

	public IPluginServiceProvider CreateServiceProvider(
		IServiceProvider serviceProvider,
		ILogger logger)
	{
		// GetRequiredService throws when a service is not registered, so a missing repository or
		// HAR logging factory makes creation fail here rather than at first use.
		return new PigmentServiceProvider(
			serviceProvider.GetRequiredService<IDatasourceRepositoryService>(),
			logger,
			serviceProvider.GetRequiredService<ICWHarLoggingFactory>()
		);
	}

	public List<PluginParameterInfo> GetPluginParameterInfos()
	{
		return new List<PluginParameterInfo>
		{
			new(
				this,
				typeof(PigmentStoredConnection),
				"Pigment Dimension",
				typeof(ParameterEditorPigmentView),
				typeof(PigmentValueModel)
			),
		};
	}

	public List<PluginConnectionInfo> GetPluginConnectionInfos()
	{
		return new List<PluginConnectionInfo>
		{
			new(
				this,
				PigmentStoredConnection.kProviderType,
				typeof(PigmentStoredConnection),
				typeof(PigmentConnectionView),
				"fa far fa-database"
			),
		};
	}

	public void RegisterHostedServices(IServiceCollection services)
	{
		// Nothing
	}

	public IParameterValueModel CreateParameterInstance(
		ISaveParameterValueModel saveParameterValueModel)
	{
		// Any other save model type, or null, falls through and returns null.
		if (saveParameterValueModel is SavePigmentValueModel savePigmentValueModel)
		{
			return new PigmentValueModel(savePigmentValueModel);
		}

		return null;
	}


	public Task<IParameterValueModel> ImportParameterValue(
		IPluginServiceProviderHostRw pluginServiceProviderHost,
		string type,
		string value)
	{
		// Matches PigmentValueModel.PARSEID. Any other type returns a completed Task holding null.
		if (type == "PIGMENT")
		{
			return Task.FromResult(PigmentValueModel.ParseImport(value));
		}

		return Task.FromResult<IParameterValueModel>(null);
	}

}
