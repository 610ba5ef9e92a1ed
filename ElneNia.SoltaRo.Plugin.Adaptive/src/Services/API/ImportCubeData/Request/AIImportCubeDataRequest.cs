/*
 * Request body for the importCubeData call under a <call> root. It carries options, version, sheet
 * and row data, each typed from the cube import namespace.
 */
using System.Xml.Serialization;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Request;
using ElneNia.Utils.Static.LinqExtensions;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ImportCubeData.Request
{
    [XmlRoot("call")]
    public class AIImportCubeDataRequest : AICall
    {
        /// <summary>
        /// This call name is passed to the AICall base and separates this request from the standard
        /// and configurable model imports.
        /// </summary>
        public AIImportCubeDataRequest() : base("importCubeData")
        {
        }
        [XmlElement("importDataOptions")]
        public AIImportDataOptions ImportDataOptions { get; set; }

        [XmlElement("version")]
        public AIVersion Version { get; set; }

        [XmlElement("sheet")]
        public AISheet Sheet { get; set; }

        [XmlElement("rowData")]
        public AIRowData RowData { get; set; }
    }
}
