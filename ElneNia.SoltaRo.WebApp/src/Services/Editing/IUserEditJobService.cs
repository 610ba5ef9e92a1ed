namespace ElneNia.SoltaRo.WebApp.Services.Editing;

/// <summary>
/// One user's job editing session: the jobs open in tabs, and the job tree's create, open, save,
/// rename, move and delete (UserEditJobService).
/// </summary>
public interface IUserEditJobService : IBaseUserEditJobService
{
}
