/*
 * Stores the Google service account key JSON and application name used by the Sheets distributor,
 * and takes its ID and display name from SheetsDistributor. IsConfigured reports whether both
 * values are set, while CheckThrowValid throws when either is missing.
 */
using Google;
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using System;

namespace ElneNia.SoltaRo.Plugin.Google.Distribution.Sheets;

public class SheetsDistributorSettings : IDistributorSettings, ISerializableType
{
    public string SerializedName => "SheetsDistributorSettings";
    public string DistributorID => SheetsDistributor.DistributorID;

    public string DistributorName => SheetsDistributor.DistributorName;

    public bool IsConfigured => !string.IsNullOrEmpty(ApplicationName) && !string.IsNullOrEmpty(KeyJson);


    public string? KeyJson { get; set; }
    public string? ApplicationName { get; set; }
    public bool Enabled { get; set; }

    /// <summary>
    /// The application name is checked first, so when both values are missing only its message is
    /// raised.
    /// </summary>
    public void CheckThrowValid()
    {
        if (string.IsNullOrEmpty(ApplicationName))
            throw new Exception("An Application Name is required.");
        if (string.IsNullOrEmpty(KeyJson))
            throw new Exception("A Service Account (JSON) value is required.");
    }
}
