/*
 * Hold saved selection options: integer lists for manual selections at three depths, and an
 * attribute's dimension and element.
 */
namespace ElneNia.SoltaRo.BusinessLayer.V4.Database.V4RW.SaveModel.Types;

public class ManualOptions
{
    public List<int> SingleElementSelection { get; set; }
    public List<int> ElementAndChildrenSelection { get; set; }
    public List<int> ElementAndDescendantsSelection { get; set; }
}
public class AttributeOptions
{
    public string AttributeDimension { get; set; }
    public long AttributeElement { get; set; }
}
