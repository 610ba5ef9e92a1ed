/*
 * Builds a mutable model from an AIAttribute response by copying its Id, Name, ValueId and Value
 * once in the constructor; setting a property on either object afterwards does not change the
 * other.
 */
using ElneNia.SoltaRo.Plugin.Adaptive.Services.API.Shared.Response;
namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model
{
    public class AdaptiveAttribute
    {

        public AdaptiveAttribute(AIAttribute attribute)
        {
            Id = attribute.Id;
            Name = attribute.Name;
            ValueId = attribute.ValueId;
            Value = attribute.Value;
        }

        public int Id { get; set; }

        public string Name { get; set; }

        public int ValueId { get; set; }

        public string Value { get; set; }
    }
}
