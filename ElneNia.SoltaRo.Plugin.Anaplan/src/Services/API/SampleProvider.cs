/*
 * Keeps a datasource repository service, supplied at construction, in a read-only field for the
 * object's lifetime.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Services.API
{
    public class SampleProvider
    {
        private readonly IDatasourceRepositoryService _storedConnectionService;

        /// <summary>
        /// The service is stored as given, with no null check.
        /// </summary>
        public SampleProvider(IDatasourceRepositoryService storedConnectionService)
        {
            _storedConnectionService = storedConnectionService;
        }
    }
}
