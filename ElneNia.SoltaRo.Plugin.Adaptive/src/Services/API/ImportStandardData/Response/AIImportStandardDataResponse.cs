/*
 * Parses the standard import reply. The success and obsolete flags come from root attributes and
 * are false when absent, and each messages/message node becomes an AIMessage.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Response;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ImportStandardData.Response
{
    public class AIImportStandardDataResponse
    {
        /// <summary>
        /// Starting with an empty message list means a default-built reply never has a null
        /// Messages.
        /// </summary>
        public AIImportStandardDataResponse()
        {
            Messages = new List<AIMessage>();
        }
        public AIImportStandardDataResponse(XmlNode node)
        {
            Success = node.Select("@success", false);
            Obsolete = node.Select("@obsolete", false);
            // A reply with no messages gives an empty list rather than null.
            Messages = node.SelectNodes("messages/message")?.OfType<XmlNode>().Select(x => new AIMessage(x)).ToList() ?? new List<AIMessage>(0);
        }

        public bool Success { get; set; }
        public bool Obsolete { get; set; }
        public List<AIMessage> Messages { get; set; }
    }
}
