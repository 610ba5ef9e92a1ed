/*
 * Two flags, both false by default, for showing empty rows and columns.
 */
namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST.GetSome
{
	public class SparseSettings
	{
		public bool showEmptyRows { get; set; }
		public bool showEmptyColumns { get; set; }
	}
}
