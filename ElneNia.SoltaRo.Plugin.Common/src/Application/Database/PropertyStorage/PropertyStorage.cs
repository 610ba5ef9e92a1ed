using System.Collections.Generic;
using System.Linq;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;

/// <summary>
/// Settings kept per distributor or export (one bag per id) over the saved list of
/// SavePropertyStorageBag; the bags write straight into that list.
/// </summary>
public class PropertyStorage
{
	private readonly List<SavePropertyStorageBag> _bags;

	public PropertyStorage()
		: this((List<SavePropertyStorageBag>)null)
	{
	}

	/// <summary>
	/// A null list starts an empty storage.
	/// </summary>
	public PropertyStorage(List<SavePropertyStorageBag> bags)
	{
		_bags = bags ?? new List<SavePropertyStorageBag>();
	}

	/// <summary>
	/// Returns the bag with the id, adding an empty one when there is none.
	/// </summary>
	public PropertyStorageBag GetStorageBag(string id)
	{
		var bag = _bags.FirstOrDefault(x => x.Id == id);
		if (bag == null)
		{
			bag = new SavePropertyStorageBag { Id = id };
			_bags.Add(bag);
		}
		return new PropertyStorageBag(bag);
	}

	public List<PropertyStorageBag> GetStorageBags()
	{
		return _bags.Select(x => new PropertyStorageBag(x)).ToList();
	}

	/// <summary>
	/// A missing bag or name gives null.
	/// </summary>
	public string GetStorageBagValue(string id, string name)
	{
		return _bags.FirstOrDefault(x => x.Id == id)?.Settings?.GetValueOrDefault(name);
	}

	public void SetStorageBagValue(string id, string name, string value)
	{
		GetStorageBag(id).SetProperty(name, value);
	}

	/// <summary>
	/// A copy of the bags for saving; later changes here do not reach it.
	/// </summary>
	public List<SavePropertyStorageBag> GetSaveModel()
	{
		return _bags.Select(x => new PropertyStorageBag(x).GetSaveModel()).ToList();
	}
}
