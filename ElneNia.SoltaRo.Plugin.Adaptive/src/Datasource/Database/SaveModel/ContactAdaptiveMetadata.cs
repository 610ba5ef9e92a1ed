/*
 * Holds a contact's list of saved access rules as a serializable type whose serialized name is its
 * own class name.
 */
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;


// ReSharper disable InconsistentNaming

namespace ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Database.SaveModel
{
    public class ContactAdaptiveMetadata : ISerializableType
    {
        public string SerializedName => nameof(ContactAdaptiveMetadata);

        public ContactAdaptiveMetadata()
        {

        }

        public List<SaveAdaptiveAccessRule> AccessRules { get; set; }

    }

}
