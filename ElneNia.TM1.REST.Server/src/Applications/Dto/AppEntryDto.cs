using Newtonsoft.Json;

namespace ElneNia.TM1.REST.Server.Applications.Dto
{
    /// <summary>
    /// One entry of an application folder (folder, document reference or document) as deserialised
    /// from the server's JSON.
    /// </summary>
    public class AppEntryDto
    {
        [JsonProperty("@odata.type")]
        public string ODataType { get; set; }

        public string ID { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// The number of subfolders, present when the query expands a folder's contents count.
        /// </summary>
        [JsonProperty("Contents@odata.count")]
        public int? ContentsCount { get; set; }
    }

    /// <summary>
    /// The body that creates an application entry.
    /// </summary>
    public class AppEntryRequestDto
    {
        [JsonProperty("@odata.type")]
        public string ODataType { get; set; }

        public string ID { get; set; }

        public string Name { get; set; }
    }

    /// <summary>
    /// A document reference with its document's properties.
    /// </summary>
    public class AppDocumentDto
    {
        [JsonProperty("@odata.type")]
        public string ODataType { get; set; }

        public string ID { get; set; }

        public string Name { get; set; }

        public AppDocumentPropertiesDto Document { get; set; }
    }

    /// <summary>
    /// The body of a tm1.Copy or tm1.Move action: the new name and the target folder.
    /// </summary>
    public class EntryCopyMoveDto
    {
        public string Name { get; set; }

        [JsonProperty("Target@odata.bind")]
        public string Target { get; set; }
    }

    /// <summary>
    /// The entries of a folder's Contents collection.
    /// </summary>
    public class EntryContentsDto
    {
        [JsonProperty("value")]
        public AppEntryDto[] Contents { get; set; }
    }

    /// <summary>
    /// The document references of a folder's Contents collection with their documents.
    /// </summary>
    public class DocumentContentsDto
    {
        [JsonProperty("value")]
        public AppDocumentDto[] Contents { get; set; }
    }
}
