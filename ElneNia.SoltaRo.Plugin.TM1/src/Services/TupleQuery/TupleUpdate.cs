using System.Collections.Generic;
using Newtonsoft.Json;
using ElneNia.TM1.REST.Server.RESTUtils;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.TupleQuery
{
    // .NET driver does not support updates to CELLSET, use TupleQuery with the following update methodology
    // https://code.cubewise.com/tm1-rest-wiki/2543390/odata-metadata-service-navigability
    // - Update { "Value":123, "Tuple@odata.bind":["\/Dimensions('{dim1}')\/Hierarchies('{dim1}')\/Elements('{element1}')","\/Dimensions('{dim2}')\/Hierarchies('{dim2}')\/Elements('{element1}')",...]}
    // - Clear { "Value":"", "Tuple@odata.bind":["\/Dimensions('{dim1}')\/Hierarchies('{dim1}')\/Elements('{element1}')","\/Dimensions('{dim2}')\/Hierarchies('{dim2}')\/Elements('{element1}')",...]}
    public class TupleUpdate
    {
        [JsonProperty( "Value" )]
        public string Value { get; set; }

        [JsonProperty( "Cells" )]
        public List<UpdateCell> Cells { get; set; } = [];
    }

    public class UpdateCell
    {
        /// <summary>
        /// Each call appends one path, so call order sets the order of members in the tuple; the
        /// dimension name is also used as the hierarchy name, and RESTTools encodes each name for
        /// the URL.
        /// </summary>
        public void AddCell( string dimension, string element )
        {
            this.Tuple.Add( $"Dimensions('{RESTTools.EncodeEntityNameForUrlString( dimension )}')/Hierarchies('{RESTTools.EncodeEntityNameForUrlString( dimension )}')/Elements('{RESTTools.EncodeEntityNameForUrlString( element )}')" );
        }

        [JsonProperty( "Tuple@odata.bind" )]
        public List<string> Tuple { get; set; } = [];
    }
}
