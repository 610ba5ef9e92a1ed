/*
 * Describes one parameter a plugin offers: its plugin and parameter names, editor component type,
 * value type, optional connection type and whether it repeats. ToString gives "Plugin.Parameter".
 */
using System;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;

public class PluginParameterInfo
{
	public PluginParameterInfo(IPluginFactory factoryProvider, Type datasourceConnectionType, string parameterName, Type parameterEditorType, Type parameterType, bool isRepeater = false)
	{
		// The plugin name is copied from the factory once, at construction time.
		PluginName = factoryProvider.PluginName;
		DatasourceConnectionType = datasourceConnectionType;
		ParameterName = parameterName;
		ParameterEditorType = parameterEditorType;
		ParameterType = parameterType;
		IsRepeater = isRepeater;
	}

	public string PluginName { get; set; }
	public string ParameterName { get; set; }
	/// <summary>
	/// Type of the BaseDatasourceConnection, if this parmameter requires one
	/// </summary>
	public Type DatasourceConnectionType { get; set; }
	/// <summary>
	/// Unlike the other properties, this one can only be set by the constructor.
	/// </summary>
	public Type ParameterType { get; }
	public Type ParameterEditorType { get; set; }
	public bool IsRepeater { get; set; }

	public override string ToString()
	{
		return $"{PluginName}.{ParameterName}";
	}
}
