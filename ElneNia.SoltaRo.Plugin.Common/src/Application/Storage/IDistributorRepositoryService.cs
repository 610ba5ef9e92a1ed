/*
 * Reads and writes distributor settings, looked up either by settings type or by distributor id
 * string.
 */
using ElneNia.SoltaRo.Plugin.Common.Plugin.Distribution;
using System.Collections.Generic;

namespace ElneNia.SoltaRo.Plugin.Common.Application.Storage
{
    public interface IDistributorRepositoryService
    {
        /// <summary>
        /// Called without an argument, this passes enabledOnly = true.
        /// </summary>
        List<IDistributorSettings> GetAllDistributorSettings(bool enabledOnly = true);

        T GetDistributorSettings<T>() where T : class, IDistributorSettings, new();

        void SetDistributorSettings(IDistributorSettings setting);
        IDistributorSettings GetDistributorSettings(string distributorId);
    }
}
