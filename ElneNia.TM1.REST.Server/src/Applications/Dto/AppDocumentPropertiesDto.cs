using Newtonsoft.Json;

namespace ElneNia.TM1.REST.Server.Applications.Dto
{
    /// <summary>
    /// Carries a document's properties as deserialised from the server's JSON.
    /// </summary>
    public class AppDocumentPropertiesDto
    {
        public string ID { get; set; }

        public string Name { get; set; }

        public int Size { get; set; }

        public string LastUpdated { get; set; }

        /// <summary>
        /// The media content type arrives under an OData annotation name, so it has to be mapped
        /// explicitly.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("Content@odata.mediaContentType")]
        public string ContentType { get; set; }
    }
}
