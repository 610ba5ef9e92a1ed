/*
 * Stores one access rule on a dimension and turns it into a readable summary. GetDescription loads
 * the plugin's adaptive metadata. For Manual rules it lists the element ids from all three
 * selection lists, naming each one through the dimension where it can. For Attribute rules it
 * shows the attribute dimension and element names. Other access types give an empty string, and
 * any exception gives a fixed fallback text instead of propagating.
 */
using ElneNia.SoltaRo.Plugin.Adaptive.Plugin;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model.AccessRules;
using ElneNia.SoltaRo.Plugin.Common.Application;
using ElneNia.Utils.Static.LinqExtensions.Net6;


namespace ElneNia.SoltaRo.Plugin.Adaptive.Datasource.Database.SaveModel
{
    public class SaveAdaptiveAccessRule
    {
        public string Dimension { get; set; }

        public AccessTypeEnum AccessType { get; set; }

        public string AttributeDimension { get; set; }

        public long AttributeElement { get; set; }

        /// <summary>
        /// Element ids picked under Manual access, split by how far each selection reaches;
        /// GetDescription joins all three lists without removing duplicates.
        /// </summary>
        public List<int> SingleElementSelection { get; set; } = new();
        public List<int> ElementAndChildrenSelection { get; set; } = new();
        public List<int> ElementAndDescendantsSelection { get; set; } = new();

        public override string ToString()
        {
            return $"{Dimension} - {AccessType}";
        }

        public async Task<string> GetDescription(IPluginServiceProviderHostRw pluginServiceProviderHost)
        {
            try
            {
                var plugin = pluginServiceProviderHost.GetPluginServiceProvider<AdaptiveServiceProvider>();
                if (this.AccessType == AccessTypeEnum.Manual)
                {
                    // The setters accept null despite the initializers, so each list is replaced
                    // with an empty one before Count is read.
                    SingleElementSelection ??= new List<int>();
                    ElementAndChildrenSelection ??= new List<int>();
                    ElementAndDescendantsSelection ??= new List<int>();

                    var count = SingleElementSelection.Count + ElementAndChildrenSelection.Count + ElementAndDescendantsSelection.Count;
                    var am = await plugin.GetAdaptiveMetadata();
                    var dim = am.GetDimension(this.Dimension);

                    // An id the dimension cannot resolve, or a missing dimension, falls back to
                    // the id's text; e.g. ids 3 and 7 where only 3 resolves, to "Cash", give "2
                    // Entries: Cash, 7".
                    string elements = SingleElementSelection
                        .Concat(ElementAndChildrenSelection)
                        .Concat(ElementAndDescendantsSelection)
                        .Select(x => dim?.GetElementById(x)?.Name ?? x.ToString())
                        .ToDelimitedList(", ");

                    return $"{count} Entries: {elements}";
                }

                if (this.AccessType == AccessTypeEnum.Attribute)
                {
                    var am = await plugin.GetAdaptiveMetadata();
                    // Attribute rules look up the dimension by internal id rather than by name; an
                    // unknown dimension or element leaves that part of the text blank.
                    var dim = am.GetDimensionByInternalId(this.AttributeDimension);
                    var attr = dim?.GetElementById(this.AttributeElement);
                    return $"Attribute {dim?.Name}={attr?.Name}";
                }

                return string.Empty;
            }
            catch (Exception)
            {
                return "Access Rules Set";
            }
        }
    }
}
