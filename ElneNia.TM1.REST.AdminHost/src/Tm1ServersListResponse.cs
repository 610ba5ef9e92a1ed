using System.Collections.Generic;
using Newtonsoft.Json;

namespace ElneNia.TM1.REST.AdminHost
{
    /// <summary>
    /// Internal object used to represent the response with regard to identical names in the Json.
    /// </summary>
    internal class Tm1ServersListResponse
    {
        /// <summary>
        /// The JSON key contains '@' and '.', so it needs an explicit name mapping.
        /// </summary>
        [JsonProperty(PropertyName = "@odata.context")]
        public string ODataContext { get; set; }

        /// <summary>
        /// The entries arrive in the OData "value" array.
        /// </summary>
        [JsonProperty(PropertyName = "value")]
        public List<Tm1ServerEntry> ServerEntries { get; set; }
    }

    /// <summary>
    /// Internal object used to represent the response with regard to identical names in the Json.
    /// </summary>
    internal class Tm1ServerEntry
    {
        [JsonProperty(PropertyName = "Name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "IPAddress")]
        public string IpAddress { get; set; }

        [JsonProperty(PropertyName = "IPv6Address")]
        public string IpAddressV6 { get; set; }

        /// <summary>
        /// Missing numeric or boolean fields deserialize to 0 or false.
        /// </summary>
        [JsonProperty(PropertyName = "PortNumber")]
        public int PortNumber { get; set; }

        [JsonProperty(PropertyName = "ClientMessagePortNumber")]
        public int ClientPortNumber { get; set; }

        [JsonProperty(PropertyName = "HTTPPortNumber")]
        public int HttpPortNumber { get; set; }

        [JsonProperty(PropertyName = "UsingSSL")]
        public bool UseSsl { get; set; }

        [JsonProperty(PropertyName = "AcceptingClients")]
        public bool AcceptingClients { get; set; }
    }
}
