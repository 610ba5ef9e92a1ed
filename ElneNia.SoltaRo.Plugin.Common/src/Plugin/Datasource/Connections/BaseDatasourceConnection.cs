/*
 * Base for a stored datasource connection: an id, a friendly name, an enabled flag and a
 * string-to-string metadata dictionary, plus typed getters and a setter over that dictionary.
 * Values are stored as strings and converted on read, falling back to the caller's default.
 * Subclasses supply the serialized name, type name, validity checks, description and a connection
 * test.
 */
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Common.Application.ArchiveDatabase;
using ElneNia.SoltaRo.Plugin.Common.Utils;
using ElneNia.SoltaRo.Plugin.Common.Utils.Serialization;
using ElneNia.Utils.Static;
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace ElneNia.SoltaRo.Plugin.Common.Plugin.Datasource.Connections
{
  public abstract class BaseDatasourceConnection : IDatasourceConnection, ISerializableType
    {
        public Dictionary<string, string> Metadata { get; set; } = new Dictionary<string, string>();

        /// <summary>
        /// JSON that carries a null Metadata is replaced with an empty dictionary here, since
        /// SetMetadataProperty uses Metadata without a null check.
        /// </summary>
        [OnDeserialized]
        private void OnDeserializedMethod(StreamingContext context)
        {
            Metadata = Metadata ?? new Dictionary<string, string>();
        }

        public bool GetMetadataProperty(string name, bool defaultValue)
        {
            // A null Metadata or a missing key makes the chain null and the default is returned;
            // otherwise the stored string goes through AsBoolean, which is also handed the
            // default. The lookup is done twice.
            if (Metadata?.GetValueOrDefault(name)?.AsBoolean(defaultValue) != null)
            {
                return Metadata?.GetValueOrDefault(name)?.AsBoolean(defaultValue) ?? defaultValue;
            }
            else
            {
                return defaultValue;
            }
        }

        public string GetMetadataProperty(string name, string defaultValue)
        {
            // The stored string is returned as is, so an empty string is returned rather than the
            // default; only a missing key or a null value gives the default.
            return Metadata?.GetValueOrDefault(name) ?? defaultValue;
        }

        public int GetMetadataProperty(string name, int defaultValue)
        {
            // Same pattern as the bool overload, converting through AsInt.
            if (Metadata?.GetValueOrDefault(name)?.AsInt(defaultValue) != null)
            {
                return Metadata?.GetValueOrDefault(name)?.AsInt(defaultValue) ?? defaultValue;
            }
            else
            {
                return defaultValue;
            }
        }

        public void SetMetadataProperty(string name, object value)
        {
            // A null value removes the key, so later reads return the caller's default. Other
            // values are stored via ToString, e.g. 3 becomes "3" and true becomes "True".
            if (value == null)
            {
                Metadata.Remove(name);
            }
            else
            {
                Metadata[name] = value?.ToString();
            }
        }

        public override string ToString()
        {
            // Returns FriendlyName, which may be null if it was never set.
            return FriendlyName;
        }

        public abstract string SerializedName { get; }
        public abstract string ConnectionTypeName { get; }
        public abstract bool GetIsValid();
        public abstract string GetShortDescription();

        public abstract Task TestConnection(ILogger logger, ICWHarLoggingFactory harLoggingFactory);
        public abstract void CheckThrowValid();

        public string Id { get; set; }
        public string FriendlyName { get; set; }
        public bool Enabled { get; set; }
    }
}
