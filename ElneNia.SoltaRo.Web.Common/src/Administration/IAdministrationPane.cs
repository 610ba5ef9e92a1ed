/*
 * Lets callers ask whether an administration pane has unsaved changes.
 */
namespace ElneNia.SoltaRo.Web.Common.UI.Administration
{
	public interface IAdministrationPane
	{
		bool IsDirty();
	}
}
