/*
 * Records whether scenarios are enabled for one application in an organization.
 */
namespace ElneNia.SoltaRo.Plugin.Pigment.Services.API.Model
{
	public class PigmentApplicationScenarioSettings
	{
		public string OrganizationId { get; set; }
		public string ApplicationId { get; set; }
		public bool IsEnabled { get; set; }
	}
}
