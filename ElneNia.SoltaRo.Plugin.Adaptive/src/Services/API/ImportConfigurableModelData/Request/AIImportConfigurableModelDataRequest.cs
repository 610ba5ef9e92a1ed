/*
 * Request body for the importConfigurableModelData call under a <call> root. It carries the import
 * options, target version, row data and sheet as child elements, each typed from this namespace.
 */
using System.Xml.Serialization;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Request;
using ElneNia.Utils.Static.LinqExtensions;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ImportConfigurableModelData.Request
{
    [XmlRoot("call")]
    public class AIImportConfigurableModelDataRequest : AICall
    {
        /// <summary>
        /// This call name differs from the one used by the cube and standard import requests.
        /// </summary>
        public AIImportConfigurableModelDataRequest() : base("importConfigurableModelData")
        {
        }
        [XmlElement("importDataOptions")]
        public AIImportDataOptions ImportDataOptions { get; set; }

        [XmlElement("version")]
        public AIVersion Version { get; set; }

        [XmlElement("rowData")]
        public AIRowData RowData { get; set; }

        [XmlElement("sheet")]
        public AISheet Sheet { get; set; }
    }
}
