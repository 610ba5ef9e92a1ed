/*
 * Turns a report's suppressions XML node into a settings object: CreateInstance maps a missing
 * node to null, the private constructor reads the suppressRounding attribute, and Clone copies the
 * flag.
 */
using System.Xml;

using ElneNia.SoltaRo.Plugin.Adaptive.Services.Data;

using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model
{
    /// <summary>
    /// Suppression flags read from report XML; currently only rounding.
    /// </summary>
    public class Suppressions
    {
        public static Suppressions CreateInstance(XmlNode? node)
        {
            if (node == null)
            {
                return null;
            }

            return new Suppressions(node);
        }

        public bool SuppressRounding { get; set; }

        public Suppressions()
        {
        }

        private Suppressions(XmlNode node)
        {
            // A missing attribute leaves rounding enabled.
            this.SuppressRounding = node.Select("@suppressRounding", false);
        }

        /// <summary>
        /// Returns a separate instance, so setting the copy's flag leaves the original unchanged.
        /// </summary>
        public Suppressions Clone()
        {
            return new Suppressions()
            {
                SuppressRounding = this.SuppressRounding,
            };
        }

    }
}
