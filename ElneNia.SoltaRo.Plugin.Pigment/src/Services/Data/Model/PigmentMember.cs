/*
 * Represents one dimension member as an ID and a display name. Each constructor maps a different
 * REST payload shape onto those two fields.
 */
using System.Linq;
using ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST.FindDisplayData;
using ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST.GetApplicationMetric;
using ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST.GetApplicationScenarios;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.Data.Model
{
    public class PigmentMember
    {
        public string ID { get; }
        public string Name { get; }

        public PigmentMember(string id, string name)
        {
            ID = id;
            Name = name;
        }

        public PigmentMember(Datum datum)
        {
            ID = datum.modalityId;
            // The name comes from the first entry in values. First throws
            // InvalidOperationException when values is empty.
            Name = datum.values.First()
                .stringValue;
        }

        public PigmentMember(GetApplicationScenario datum)
        {
            ID = datum.Id;
            Name = datum.Name;
        }

        public PigmentMember(GetApplicationMetricResponse datum)
        {
            ID = datum.Id;
            // Metric members take their display name from FriendlyName, not from a Name field.
            Name = datum.FriendlyName;
        }
    }
}
