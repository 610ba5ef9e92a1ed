/*
 * Maps a named parameter to a worksheet location under its own id and converts to and from
 * SaveWorksheetParameterModel.
 */
using ElneNia.SoltaRo.Plugin.Common.Application.Database.SaveModelRW;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Job.Parameters
{
  public class WorksheetParameterModel
  {
    public string Id { get; set; }
    public string Name { get; set; }
    public string Location { get; set; }

    public WorksheetParameterModel(SaveWorksheetParameterModel model)
    {
      Id = model.Id;
      Name = model.Name;
      Location = model.Location;
    }

    /// <summary>
    /// A new mapping gets a fresh id from Utility.CreateId and an empty location until one is
    /// assigned.
    /// </summary>
    public WorksheetParameterModel(string name)
    {
      Id = Utility.CreateId();
      Name = name;
      Location = string.Empty;
    }

    public SaveWorksheetParameterModel ToSaveModel()
    {
      return new()
      {
        Id = Id,
        Name = Name,
        Location = Location
      };
    }
  }
}
