/*
 * Models one placed item of a design sheet. The constructor reads its id and location, then
 * classifies it as metadata criteria, a text label, or nothing, and reads optional suppressions.
 * Placement comes from the location: a zero column means rows, a zero row means columns, and
 * anything else means a cell. Clone copies every part, optionally under a fresh GUID.
 */
using System;
using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata;
using System.Xml;
using static ElneNia.Utils.Static.Utility;
using static ElneNia.Utils.Static.XmlExtensions;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model;

public class AxisElement
{
    public string Id { get; protected set; }
    public bool IsDesignDirty { get; protected set; }
    public AxisElementTypeEnum Type { get; protected set; }
    public Location Location { get; protected set; }
    public Criteria Criteria { get; protected set; }
    public Label Label { get; protected set; }
    public Suppressions Suppressions { get; protected set; }

    /// <summary>
    /// A location with both row and column at zero counts as on rows and on columns at once, and
    /// not on cells.
    /// </summary>
    public bool IsOnRows => Location.CellAddressCol == 0;
    public bool IsOnCols => Location.CellAddressRow == 0;
    public bool IsOnCells => !IsOnRows && !IsOnCols;

    public AxisElement()
    {
    }

    /// <summary>
    /// The xml arg is the accessor XML minus the string sheet name.
    /// </summary>
    public AxisElement(XmlNode node, IStratumMapService stratumMapService, DateTime reportDate)
    {
        Id = node.Select("@Id", "");
        // Location is read before the try so that the error message below can name the cell
        // address.
        Location = Location.CreateInstance(node.SelectSingleNode("Location"));
        
        var filterNode = node.SelectSingleNode("criteria");
        var labelNode = node.SelectSingleNode("label");
        try
        {
            // Criteria takes precedence when both criteria and label nodes exist. A CreateInstance
            // that returns null downgrades Type to None.
            if (filterNode != null)
            {
                Type = AxisElementTypeEnum.MetaData;
                Criteria = Criteria.CreateInstance(filterNode, stratumMapService, reportDate);
                if (Criteria == null)
                    Type = AxisElementTypeEnum.None;
            }
            else if (labelNode != null)
            {
                Type = AxisElementTypeEnum.Label;
                Label = Label.CreateInstance(labelNode);
                if (Label == null)
                    Type = AxisElementTypeEnum.None;
                
            }
            else
            {
                Type = AxisElementTypeEnum.None;
            }
        }
        catch (Exception ex)
        {
            // Wraps any parse error with the element's cell address, so the bad spot in the
            // specification can be found.
            throw new Exception(
                $"Error in Adaptive Specification in cell {GetCellAddress(Location.CellAddressRow, Location.CellAddressCol)}",
                ex);
        }

        var suppressionsNode = node.SelectSingleNode("suppressions");
        if (suppressionsNode != null)
        {
            Suppressions = Suppressions.CreateInstance(suppressionsNode);
        }
    }
    
    /// <summary>
    /// Nested objects are copied through their own Clone methods, and null ones stay null. With
    /// newId the copy gets a new GUID string; otherwise it keeps the same Id.
    /// </summary>
    public AxisElement Clone(bool newId = false)
    {
        var clone = new AxisElement
        {
            Id = newId?Guid.NewGuid().ToString():Id,
            IsDesignDirty = this.IsDesignDirty,
            Type = this.Type,
            Location = Location?.Clone(),
            Criteria = Criteria?.Clone(),
            Suppressions = Suppressions?.Clone(),
            Label = Label?.Clone()
        };
        return clone;
    }

    public override string ToString()
    {
        // A null Label or Criteria renders as empty text, so only the part that is set shows after
        // the location.
        return $"{Location}: {Label}{Criteria}";
    }
}
#pragma warning restore IDE1006 // Naming Styles
