using System.Collections.Generic;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;

/// <summary>
/// The named settings of one distributor, export or trigger, over its SavePropertyStorageBag.
/// </summary>
public class PropertyStorageBag
{
	private readonly SavePropertyStorageBag _bag;

	public PropertyStorageBag(SavePropertyStorageBag bag)
	{
		_bag = bag ?? new SavePropertyStorageBag();
		_bag.Settings ??= new Dictionary<string, string>();
	}

	public string Id => _bag.Id;

	public Dictionary<string, string> Settings => _bag.Settings;

	/// <summary>
	/// A missing name, or one stored as null (as the v4 upgrade stores unset fields), gives defaultValue.
	/// </summary>
	public string GetProperty(string name, string defaultValue)
	{
		return _bag.Settings.GetValueOrDefault(name) ?? defaultValue;
	}

	public void SetProperty(string name, string value)
	{
		_bag.Settings[name] = value;
	}

	public SavePropertyStorageBag GetSaveModel()
	{
		return new SavePropertyStorageBag { Id = _bag.Id, Settings = new Dictionary<string, string>(_bag.Settings) };
	}
}
