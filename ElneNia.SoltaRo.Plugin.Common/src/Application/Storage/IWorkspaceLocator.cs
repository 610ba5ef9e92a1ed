/*
 * Supplies the current workspace id as a string.
 */
namespace ElneNia.SoltaRo.Plugin.Common.Application.Storage
{
    public interface IWorkspaceLocator
    {
        string GetWorkspaceId();
    }
}
