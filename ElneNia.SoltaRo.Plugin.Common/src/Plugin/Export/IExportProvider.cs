using System;
using System.Data;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Common.Application.Database.PropertyStorage;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Export
{
    /// <summary>
    /// holds configuration data and performs an export directed by configuration and datatable input
    /// </summary>
    public interface IExportProvider
    {
        /// <summary>
        /// Export the data to the external system
        /// </summary>
        /// <param name="propertyStorage"></param>
        /// <param name="data"></param>
        /// <exception cref="ArgumentNullException">propertyStorage cannot be null;propertyStorage</exception>
        /// <exception cref="CWException">Could not write data</exception>
        void Export(PropertyStorageBag propertyStorage, DataTable data);
    }
}
