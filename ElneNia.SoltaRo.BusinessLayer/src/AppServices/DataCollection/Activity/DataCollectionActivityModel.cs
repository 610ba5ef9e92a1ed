/*
 * Records one data-collection activity, such as an export failure, for later display. A caller
 * builds the model with a category and description, sets Status if needed, then calls AddObject to
 * attach payloads. Each payload is turned into a JSON string and kept in a separate
 * DataCollectionActivityModelData, while only its name stays on the model itself.
 */
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.DataCollection.Activity
{
    public class DataCollectionActivityModel: ISerializableType
    {
        public string SerializedName
        {
            get
            {
                return "DataCollectionActivityModel";
            }
        }

        public DataCollectionActivityModel()
        {
        }

        public DataCollectionActivityModel(string category, string description)
        {
            Category = category;
            Description = description;
        }

        /// <summary>
        /// Every new instance gets an id from Utility.CreateId unless a caller or deserializer
        /// overwrites it.
        /// </summary>
        public string Id { get; set; } = Utility.CreateId();

        public string InputFormId { get; set; }

        public string InputFormName { get; set; }

        public string UserAccountId { get; set; }
        public string ContributionContactId { get; set; }
      

        public string Category { get; set; }

        public string ContactName { get; set; }

        public string Description { get; set; }

        public DateTime CreatedTime { get; set; } = DateTime.Now;

        /// <summary>
        /// Defaults to Success, so failure paths must set Status explicitly, as ExportAction does
        /// with Error.
        /// </summary>
        public DataCollectionActivityModelStatusEnum Status { get; set; } = DataCollectionActivityModelStatusEnum.Success;

        public List<string> DataObjectNames { get; set; } = new List<string>();

        /// <summary>
        /// Newtonsoft leaves this out of the model's JSON, so the payloads travel apart from the
        /// names in DataObjectNames.
        /// </summary>
        [Newtonsoft.Json.JsonIgnore]
        public DataCollectionActivityModelData DataObjects { get; set; } = new DataCollectionActivityModelData();

        /// <summary>
        /// Adding the same name twice appends it twice to DataObjectNames, while the dictionary
        /// keeps only the latest JSON string.
        /// </summary>
        public void AddObject(string objectName, object serializableObject)
        {
            DataObjectNames.Add(objectName);
            DataObjects.SerializableObjects[objectName] = Newtonsoft.Json.JsonConvert.SerializeObject(serializableObject, KnownTypesBinder.JsonSettings);
        }
    }

    public class DataCollectionActivityModelData: ISerializableType
    {
        public string SerializedName
        {
            get
            {
                return "DataCollectionActivityModelData";
            }
        }

        public string Log { get; set; } = string.Empty;

        public Dictionary<string, string> SerializableObjects { get; set; } = new Dictionary<string, string>();
    }
}
