/*
 * Adds a serialized name to the inherited relative start date options so they can be stored as
 * serializable job metadata.
 */
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Data.Model;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;


namespace ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Database.SaveModel
{
    public class JobAdaptiveOptionsMetadata : RelativeStartDateOptions, ISerializableType
    {
        public string SerializedName => nameof(JobAdaptiveOptionsMetadata);

        public JobAdaptiveOptionsMetadata() { }
    }
}
