namespace ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModel;

/// <summary>
/// A saved configuration project (a cube) as the repository stores it.
/// </summary>
public interface ISaveProjectModel
{
	string Id { get; set; }
	string Name { get; set; }
	string Etag { get; set; }
}
