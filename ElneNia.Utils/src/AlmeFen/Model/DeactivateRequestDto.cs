/*
 * Identifies the license and machine being released during deactivation.
 */
namespace AlmeFen.Client.Model
{
    public class DeactivateRequestDto
    {
        public string LicenseKey { get; set; }
        public string MachineHash { get; set; }
    }
}
