/*
 * Pairs a connection's system name with its friendly name and joins both for display.
 */
namespace ElneNia.SoltaRo.Plugin.TM1.Datasource.Parameters.LiveModel.UI
{
    public class PASystemName
    {
        public string SystemName { get; set; }
        public string FriendlyName { get; set; }

        public string DisplayName => $"{SystemName} - {FriendlyName}";

    }
}
