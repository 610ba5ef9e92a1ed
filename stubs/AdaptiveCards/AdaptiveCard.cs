// Stand-in for AdaptiveCards: an adaptive card with text block and image elements, written by
// ToJson as the adaptive card JSON that Teams takes (type, version, body; each element's own
// properties and its AdditionalProperties, unset ones left out).
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace AdaptiveCards
{
    public class AdaptiveSchemaVersion
    {
        public AdaptiveSchemaVersion(int major, int minor)
        {
            Major = major;
            Minor = minor;
        }

        public int Major { get; set; }
        public int Minor { get; set; }

        public override string ToString() => $"{Major}.{Minor}";
    }

    /// <summary>
    /// An empty subclass in this stub: the library's SerializableDictionary also implements XML
    /// serialization, which this one lacks.
    /// </summary>
    public class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>
    {
    }

    /// <summary>
    /// Only a version and a body here: the library's card also carries actions and card-level
    /// settings, none of which this stub holds or writes.
    /// </summary>
    public class AdaptiveCard
    {
        public AdaptiveCard(AdaptiveSchemaVersion schemaVersion)
        {
            Version = schemaVersion;
        }

        public AdaptiveSchemaVersion Version { get; set; }
        public List<AdaptiveElement> Body { get; set; } = new List<AdaptiveElement>();

        public string ToJson()
        {
            var body = new JsonArray();
            foreach (var element in Body)
            {
                body.Add(element.ToJsonObject());
            }
            var card = new JsonObject
            {
                ["type"] = "AdaptiveCard",
                ["$schema"] = "http://adaptivecards.io/schemas/adaptive-card.json",
                ["version"] = Version.ToString(),
                ["body"] = body
            };
            return card.ToJsonString(new JsonSerializerOptions { WriteIndented = true });
        }
    }

    public abstract class AdaptiveElement
    {
        protected AdaptiveElement(string type)
        {
            Type = type;
        }

        public string Type { get; set; }
        public string Id { get; set; }
        public SerializableDictionary<string, object?> AdditionalProperties { get; set; } = new SerializableDictionary<string, object?>();

        internal JsonObject ToJsonObject()
        {
            var json = new JsonObject { ["type"] = Type };
            if (!string.IsNullOrEmpty(Id)) json["id"] = Id;
            WriteProperties(json);
            foreach (var (name, value) in AdditionalProperties)
            {
                json[name] = JsonSerializer.SerializeToNode(value);
            }
            return json;
        }

        protected abstract void WriteProperties(JsonObject json);
    }

    public enum AdaptiveTextSize
    {
        Default,
        Small,
        Medium,
        Large,
        ExtraLarge
    }

    public class AdaptiveTextBlock : AdaptiveElement
    {
        public AdaptiveTextBlock() : base("TextBlock")
        {
        }

        public string Text { get; set; }
        public bool Wrap { get; set; }
        public AdaptiveTextSize Size { get; set; }

        protected override void WriteProperties(JsonObject json)
        {
            json["text"] = Text ?? string.Empty;
            if (Wrap) json["wrap"] = true;
            if (Size != AdaptiveTextSize.Default) json["size"] = char.ToLowerInvariant(Size.ToString()[0]) + Size.ToString().Substring(1);
        }
    }

    public class AdaptiveImage : AdaptiveElement
    {
        public AdaptiveImage() : base("Image")
        {
        }

        public Uri Url { get; set; }

        protected override void WriteProperties(JsonObject json)
        {
            if (Url != null) json["url"] = Url.OriginalString;
        }
    }
}
