/*
 * Maps one dimension element of an exportDimensions response to an AIDimension, along with its
 * top-level dimension values.
 */
using ElneNia.Utils.Static;
using System.Collections.Generic;
using System.Linq;
using System.Xml;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomDimensions.Response;

public class AIDimension
{
    public AIDimension() { }

    public AIDimension(XmlNode node)
    {
        Id = node.Select("@id", -1);
        Name = node.Select("@name", "");
        ShortName = node.Select("@shortName", "");
        // AutoCreate, ListDimension, KeepSorted and UseOnLevels are kept as ints with -1 as the
        // default, unlike the boolean flags on AIAttribute, so code that reads them must compare
        // numbers.
        AutoCreate = node.Select("@autoCreate", -1);
        ListDimension = node.Select("@listDimension", -1);
        KeepSorted = node.Select("@keepSorted", -1);
        UseOnLevels = node.Select("@useOnLevels", -1);
        SequenceNumber = node.Select("@seqNo", -1);
        // Only direct dimensionValue children are read here; each AIDimensionValue reads its own
        // nested values.
        DimensionValues = node.SelectNodes("dimensionValue")?.OfType<XmlNode>().Select(x => new AIDimensionValue(x)).ToList() ?? new(0);
    }

    public int Id { get; set; }
    public string Name { get; set; }
    public int AutoCreate { get; set; }
    public string ShortName { get; set; }
    public int ListDimension { get; set; }
    public int KeepSorted { get; set; }
    public int UseOnLevels { get; set; }
    public int SequenceNumber { get; set; }
    public List<AIDimensionValue> DimensionValues { get; set; }
}
