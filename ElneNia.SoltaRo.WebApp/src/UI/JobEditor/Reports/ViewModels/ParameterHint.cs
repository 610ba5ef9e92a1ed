/*
 * Plain data holder tying a parameter name to a location and category.
 */
namespace ElneNia.SoltaRo.WebApp.UI.JobEditor.Reports.ViewModels
{
    public class ParameterHint
    {
        public string Name { get; set; }

        public string Location { get; set; }

        public string Category { get; set; }
    }
}
