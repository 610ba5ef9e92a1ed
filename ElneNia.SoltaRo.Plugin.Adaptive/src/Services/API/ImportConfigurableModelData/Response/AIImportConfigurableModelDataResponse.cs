/*
 * Parses the reply to the configurable model import. The success and obsolete flags come from root
 * attributes and are false when absent, and each messages/message node becomes an AIMessage.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Response;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.ImportConfigurableModelData.Response
{
    public class AIImportConfigurableModelDataResponse
    {
        /// <summary>
        /// The parameterless constructor starts with an empty message list, so an instance built
        /// this way has a non-null Messages.
        /// </summary>
        public AIImportConfigurableModelDataResponse()
        {
            Messages = new List<AIMessage>();
        }
        public AIImportConfigurableModelDataResponse(XmlNode node)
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
