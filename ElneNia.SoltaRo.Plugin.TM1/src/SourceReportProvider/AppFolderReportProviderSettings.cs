/*
 * Stores a report provider's settings, with defaults that make a new instance enabled, named and
 * given a fresh random id, and checks that the display name is filled in.
 */
using System;
using ElneNia.SoltaRo.Plugin.Common.Plugin.SourceReportProvider.Storage;

namespace ElneNia.SoltaRo.Plugin.TM1.SourceReportProvider
{
    /// <summary>
    /// Stored settings of a report provider that reads reports from the application folders of
    /// the Planning Analytics connections.
    /// </summary>
    public class AppFolderReportProviderSettings : ISourceReportProviderSettings
    {
        public const string kProviderType = "TM1ApplicationFolders";

        public string SerializedName => "AppFolderReportProviderSettings";

        public bool Enabled { get; set; } = true;

        /// <summary>
        /// A new id is drawn each time an instance is built, and any value assigned to the property
        /// afterwards replaces it.
        /// </summary>
        public string ProviderInstanceID { get; set; } = Guid.NewGuid().ToString();

        public string RootDisplayName { get; set; } = "Planning Analytics Applications";

        public string ProviderType => kProviderType;

        public string ProviderTypeDisplayName => "Planning Analytics Application Folders";

        public bool CanEdit => true;

        public bool CanTest => true;

        /// <summary>
        /// Only the display name is checked: null, empty or whitespace throws, and every other
        /// setting is accepted as it is.
        /// </summary>
        public void CheckThrowValid()
        {
            if (string.IsNullOrWhiteSpace(RootDisplayName))
                throw new Exception("A report provider name is required.");
        }
    }
}
