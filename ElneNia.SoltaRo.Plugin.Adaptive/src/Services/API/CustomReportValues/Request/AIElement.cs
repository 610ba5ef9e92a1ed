/*
 * Represents one element id in a request, optionally flagged uncategorized. It is written as an el
 * element with an id and, when uncategorized, a rollup-mode of U.
 */
using System;
using System.Xml;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.API.CustomReportValues.Request;

public class AIElement : AIBaseElement
{
    public int Id { get;}
            
    public override String Key
    {
        // For example, id 42 gives "42U" when uncategorized and "42" otherwise; setting the key
        // throws.
        get => $"{this.Id}{this.RollupMode}";
        protected set => throw new NotSupportedException();
    }

    public string? RollupMode => this.IsUncategorized ? "U" : null;

    public bool IsUncategorized { get; set; }

    public AIElement(int id, bool isUncategorized = false)
    {
        this.Id = id;
        IsUncategorized = isUncategorized;
    }
    
    public override AIBaseElement Clone()
    {
        return new AIElement(Id, IsUncategorized);
    }
    
    public override void Serialize(XmlWriter writer)
    {
        writer.WriteStartElement("el");

        if (this.IsUncategorized)
        {
            writer.WriteAttributeString("id",  this.Id.ToString());
        }
        else
        {
            writer.WriteAttributeString("id",  this.Id.ToString());
        }

        // RollupMode is non-null only when IsUncategorized is true, so plain elements get no
        // rollup-mode attribute.
        if (!String.IsNullOrEmpty(this.RollupMode))
        {
            writer.WriteAttributeString("rollup-mode", this.RollupMode);
        }
        writer.WriteEndElement();
    }

}
