/*
 * Metadata for one stored input file: its id, file name and creation time, each written to JSON.
 */
using Newtonsoft.Json;
using ElneNia.Utils.Static;
using System;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Storage.Model
{
    public class InputFile
    {
        [JsonProperty]
        public string Id { get; private set; } = null!;

        [JsonProperty]
        public string FileName { get; private set; } = null!;

        [JsonProperty]
        public DateTime CreatedDate { get; private set; }

        /// <summary>
        /// Parameterless constructor for deserialization; JsonProperty lets the private setters be
        /// filled.
        /// </summary>
        public InputFile()
        {
        }

        /// <summary>
        /// Gives a new file a fresh id and the local current time, which GetInputFormFiles sorts
        /// by.
        /// </summary>
        public InputFile(string name)
        {
            Id = Utility.CreateId();
            CreatedDate = DateTime.Now;
            FileName = name;
        }
    }
}
