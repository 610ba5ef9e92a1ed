namespace ElneNia.SoltaRo.WebApp.Services.Editing.DataCollection;

/// <summary>
/// One user's editing session of data-collection projects, in the same shape as the job editing
/// session (UserEditContributionProjectService).
/// </summary>
public interface IUserEditContributionProjectService : IBaseUserEditJobService
{
}
