/*
 * Plain data holder pairing a sheet name and category with a location string.
 */
namespace ElneNia.SoltaRo.WebApp.UI.JobEditor.Reports.ViewModels
{
    public class LocationHint
    {
        public string SheetName { get; set; }

        public string Category { get; set; }

        public string Location { get; set; }
    }
}
