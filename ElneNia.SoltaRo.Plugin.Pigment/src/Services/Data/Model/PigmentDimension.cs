/*
 * Builds a named dimension whose members are stored in a dictionary keyed by member ID. Each
 * constructor turns one of three REST result shapes into PigmentMember objects.
 */
using ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST.FindDisplayData;
using ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST.GetApplicationMetric;
using ElneNia.SoltaRo.Plugin.Pigment.Services.API.REST.GetApplicationScenarios;
using System.Collections.Generic;
using System.Linq;

namespace ElneNia.SoltaRo.Plugin.Pigment.Services.Data.Model
{
    public class PigmentDimension
    {
        public string ID { get; }
        public string Name { get; }
        /// <summary>
        /// Starts as an empty dictionary, and every constructor replaces it with the converted
        /// members.
        /// </summary>
        public Dictionary<string, PigmentMember> Members { get; set; } = new();

        public PigmentDimension(string id, string name, FindDisplayData findDisplayData)
        {
            ID = id;
            Name = name;
            // ToDictionary throws ArgumentException when two members share an ID, so a response
            // with duplicate modality IDs fails construction. A null ID throws as well.
            Members = findDisplayData.data.Select(x => new PigmentMember(x)).ToDictionary(x => x.ID, x => x);
        }

        public PigmentDimension(string id, string name, List<GetApplicationScenario> getApplicationScenarios)
        {
            ID = id;
            Name = name;
            Members = getApplicationScenarios.Select(x => new PigmentMember(x)).ToDictionary(x => x.ID, x => x);
        }

        public PigmentDimension(string id, string name, List<GetApplicationMetricResponse> getApplicationMetricResponse)
        {
            ID = id;
            Name = name;
            Members = getApplicationMetricResponse.Select(x => new PigmentMember(x)).ToDictionary(x => x.ID, x => x);
        }
    }
}
