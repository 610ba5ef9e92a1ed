namespace ElneNia.SoltaRo.BusinessLayer.Database.Model.Folder;

/// <summary>
/// Kinds of item in the job tree: folders and jobs.
/// </summary>
public enum DatabaseModelTypeEnumRw
{
    None = 0,
    Folder,
    Job,
    // The data-collection browser names a project File.
    File = Job
}
