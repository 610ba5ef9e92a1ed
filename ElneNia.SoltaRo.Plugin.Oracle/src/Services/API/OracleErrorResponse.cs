using System;
using System.Linq;

namespace ElneNia.SoltaRo.Plugin.Oracle.Services.API
{
    /// <summary>
    /// Object to describe the HTTP response from Oracle
    /// </summary>
    public class OracleErrorResponse
    {
        public OracleErrorResponse() { }

        /// <summary>
        /// Detailed description
        /// </summary>
        public string Detail { get; set; }

        /// <summary>
        /// Long, localized message
        /// </summary>
        public string LocalizedMessage { get; set; }

        /// <summary>
        /// Short response message
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// HTTP response status code
        /// </summary>
        public int Status { get; set; }
    }
}
