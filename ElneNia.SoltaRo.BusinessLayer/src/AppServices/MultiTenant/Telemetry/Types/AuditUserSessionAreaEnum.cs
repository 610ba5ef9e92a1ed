/*
 * Areas of the application that user session activity is audited under.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.MultiTenant.Telemetry.Types
{
    public enum AuditUserSessionAreaEnum
    {
        None,

        JobEditor,

        Scheduling,

        Configuration,

        Security,

        Integrations,

        History,

        Session,

        AddressBook,

        // Other names the callers use for the same areas.
        Job = JobEditor,
        FrameworkJob = JobEditor,
        ConfigureContacts = AddressBook,
        Login = Session,
        /// <summary>
        /// System equals Configuration, value 3, so the two compare equal and share one stored
        /// value.
        /// </summary>
        System = Configuration
    }
}
