/*
 * Reads one report sheet definition from XML into a criteria, row, column and cell parts, and
 * groups, and can then expand each group into one row or column per dimension member. The
 * constructor classifies and sorts the parts. ExpandGroups rewrites Rows, Columns and Cells in
 * place, shifting later positions and cloning the template's cells, and returns the shifts it
 * made. Sorting is applied again after expansion so the lists stay ordered by position.
 */
namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model
{
  using System;
  using System.Collections.Generic;
  using System.Linq;
  using System.Xml;
  using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata;
  using ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model;
  using ElneNia.Utils.Static;

  public class DesignSheetInfo
  {
    public string SheetKey { get; protected set; }
    public Criteria Criteria { get; protected set; }
    public List<AxisElement> Rows { get; protected set; } = new List<AxisElement>();
    public List<AxisElement> Columns { get; protected set; } = new List<AxisElement>();
    public List<AxisElement> Cells { get; protected set; } = new List<AxisElement>();
    public List<Group> Groups { get; protected set; } = new List<Group>();
    public string XmlForLogging { get; protected set; }

    public DesignSheetInfo(XmlNode node, IStratumMapService stratumMapService, DateTime reportDate)
    {
      this.XmlForLogging = node.OuterXml;
      // Paths that start with // are searched from the root of the node's owning document, not
      // only below node; a missing Id gives an empty key.
      this.SheetKey = node.Select("//Sheet/@Id", "");

      try
      {
        this.Criteria = Criteria.CreateInstance(node.SelectSingleNode("//reportSheetDefinition/criteria"), stratumMapService, reportDate);

        foreach (XmlNode member in node.SelectNodes("//reportSheetDefinition/parts/*").OfType<XmlNode>().ToList())
        {
          // A part at row 0 is a column header and one at column 0 is a row header. The row test
          // comes first, so a part at 0,0 lands in Columns, and parts lacking an address get -1
          // and become cells.
          var rowNum = member.Select("Location/cellAddress/@row", -1);
          var colNum = member.Select("Location/cellAddress/@column", -1);

          if (rowNum == 0) { Columns.Add(new AxisElement(member, stratumMapService, reportDate)); }
          else if (colNum == 0) { Rows.Add(new AxisElement(member, stratumMapService, reportDate)); }
          else { Cells.Add(new AxisElement(member, stratumMapService, reportDate)); }
        }

        this.SortAxisElements();

        this.Groups = node.SelectNodes("//reportSheetDefinition/groups/group").OfType<XmlNode>().Select(x => new Group(x)).ToList();
      }
      catch (Exception ex)
      {
        // Any parse error is rethrown with the sheet key, keeping the original as the inner
        // exception.
        throw new Exception("Error in Adaptive Specification on Sheet " + this.SheetKey, ex);
      }
    }

    private void SortAxisElements()
    {
      this.Rows = this.Rows.OrderBy(x => x.Location.CellAddressRow).ToList();
      this.Columns = this.Columns.OrderBy(x => x.Location.CellAddressCol).ToList();
      // Cells sort row by row: R2C5 gives 20005 and comes before R3C1 at 30001, an order that
      // holds while column numbers stay below 10000.
      this.Cells = this.Cells.OrderBy(x => (10000 * x.Location.CellAddressRow) + x.Location.CellAddressCol).ToList();
    }

    public List<string> GetSuppressionOverrides()
    {
      var suppressionOverrides = new List<string>();

      // Produces tokens such as R4 for rows, C3 for columns and R4C3 for cells whose
      // SuppressRounding is true; parts with no suppressions are left out.
      var overridesRow = this.Rows.Where(x => x.Suppressions?.SuppressRounding == true).Select(x => $"R{x.Location.CellAddressRow}").ToList();
      suppressionOverrides.AddRange(overridesRow);

      var overridesCol = this.Columns.Where(x => x.Suppressions?.SuppressRounding == true).Select(x => $"C{x.Location.CellAddressCol}").ToList();
      suppressionOverrides.AddRange(overridesCol);

      var overridesCell = this.Cells.Where(x => x.Suppressions?.SuppressRounding == true).Select(x => $"R{x.Location.CellAddressRow}C{x.Location.CellAddressCol}").ToList();
      suppressionOverrides.AddRange(overridesCell);

      return suppressionOverrides;
    }

    public List<ExpandChange> ExpandGroups(AdaptiveMetadata metadata, string firstSheetName)
    {
      try
      {
        var expandChanges = new List<ExpandChange>();

        foreach (var group in this.Groups)
        {
          if (group.GroupTier.EntityType == EntityType.None) { throw new Exception("Missing Entity Type"); }

          // Each group part is looked up among the rows first, then among the columns. Ids found
          // in neither are dropped, and a group with none found is skipped.
          var existingGroupEntities = group.Parts.Select(part => this.Rows.FirstOrDefault(x => x.Id == part.PartId) ?? this.Columns.FirstOrDefault(x => x.Id == part.PartId)).Where(x => x != null).OrderBy(x => x.Location.CellAddressRow + x.Location.CellAddressCol).ToList();
          if (!existingGroupEntities.Any()) { continue; }

          var dimension = metadata.GetDimension(group.GroupTier.EntityType, group.GroupTier.EntityId);
          var members = new List<AdaptiveMember>();

          // Id -1 takes every item of the dimension, as does Id 0 for attribute or custom
          // dimensions. Any other id takes the children of that element and throws if the element
          // is missing.
          if (group.GroupTier.Id == -1)
          {
            members = dimension.Items;
          }
          else if ((dimension.IsAttributeType || dimension.Type == AdaptiveDimensionType.Custom) && group.GroupTier.Id == 0)
          {
            members = dimension.Items;
          }
          else
          {
            var parent = dimension.GetElementById(group.GroupTier.Id);

            if (parent == null) { throw new Exception($"Missing parent group element {group.GroupTier}"); }

            members = parent.Items;
          }

          // Disabled elements are removed from the members, and an empty result throws.
          var childElementsForGroup = members.Select(x => new Element((int)x.Id, dimension.EntityType, dimension.EntityId, x.IsUncategorized)).Where(x => !group.GroupTier.DisabledElements.Contains(x)).ToList();

          if (!childElementsForGroup.Any()) { throw new Exception("Parent group element has no children"); }

          // The last existing entity is the template. Each member gets a clone of it with the
          // matching criteria element swapped and is placed at the first entity's position plus
          // its index. ToList runs the lambda at once, so ctr counts up in member order.
          var firstEntity = existingGroupEntities.First();
          var lastEntity = existingGroupEntities.Last();
          var ctr = 0;
          var newGroupElements = childElementsForGroup.Select(childElement =>
          {
            var newEntity = lastEntity.Clone(true);

            newEntity.Criteria.SwapElement(childElement);

            if (lastEntity.IsOnRows) { newEntity.Location.CellAddressRow = firstEntity.Location.CellAddressRow + ctr; }
            if (lastEntity.IsOnCols) { newEntity.Location.CellAddressCol = firstEntity.Location.CellAddressCol + ctr; }

            ctr++;

            return newEntity;

          }).ToList();

          // Example: two existing rows at 5 and 6 and four members give offset 2, new rows 5 to 8,
          // and a former row 7 moves to 9. Fewer members give a negative offset that pulls later
          // rows up.
          var offset = newGroupElements.Count - existingGroupEntities.Count;

          if (lastEntity.IsOnRows)
          {
            // The template's cells are captured before the removal below deletes them, and are
            // then copied onto each new row.
            var groupCells = this.Cells.Where(x => x.Location.CellAddressRow == lastEntity.Location.CellAddressRow).ToList();

            foreach (var existingGroupEntity in existingGroupEntities)
            {
              this.Rows.Remove(existingGroupEntity);
              this.Cells.RemoveAll(x => x.Location.CellAddressRow == existingGroupEntity.Location.CellAddressRow);
            }

            if (offset != 0)
            {
              var startRow = firstEntity.Location.CellAddressRow;
              // The shift runs after the old rows are removed and before the new rows are added,
              // so neither set is moved; lastEntity keeps its old row, which the recorded change
              // uses.
              this.Rows.Where(x => x.Location.CellAddressRow > startRow).ToList().ForEach(x => x.Location.CellAddressRow += offset);
              this.Cells.Where(x => x.Location.CellAddressRow > startRow).ToList().ForEach(x => x.Location.CellAddressRow += offset);

              expandChanges.Add(new ExpandChange()
              {
                Mode = ExpandChangeEnum.Rows,
                LastRowNumber = lastEntity.Location.CellAddressRow - 1,
                Offset = offset
              });
            }

            foreach (var newGroupElement in newGroupElements)
            {
              this.Rows.Add(newGroupElement);

              var newCells = groupCells.Select(x => x.Clone(false)).ToList();
              newCells.ForEach(x => x.Location.CellAddressRow = newGroupElement.Location.CellAddressRow);
              this.Cells.AddRange(newCells);
            }
          }

          // Column groups follow the same steps on column numbers; if the template reports both
          // IsOnRows and IsOnCols, both passes run.
          if (lastEntity.IsOnCols)
          {
            var groupCells = this.Cells.Where(x => x.Location.CellAddressCol == lastEntity.Location.CellAddressCol).ToList();

            foreach (var existingGroupEntity in existingGroupEntities)
            {
              this.Columns.Remove(existingGroupEntity);
              this.Cells.RemoveAll(x => x.Location.CellAddressCol == existingGroupEntity.Location.CellAddressCol);
            }

            if (offset != 0)
            {
              var startCol = firstEntity.Location.CellAddressCol;
              this.Columns.Where(x => x.Location.CellAddressCol > startCol).ToList().ForEach(x => x.Location.CellAddressCol += offset);
              this.Cells.Where(x => x.Location.CellAddressCol > startCol).ToList().ForEach(x => x.Location.CellAddressCol += offset);

              expandChanges.Add(new ExpandChange()
              {
                Mode = ExpandChangeEnum.Cols,
                LastColNumber = lastEntity.Location.CellAddressCol - 1,
                Offset = offset
              });
            }

            foreach (var newGroupElement in newGroupElements)
            {
              this.Columns.Add(newGroupElement);

              var newCells = groupCells.Select(x => x.Clone(false)).ToList();
              newCells.ForEach(x => x.Location.CellAddressCol = newGroupElement.Location.CellAddressCol);
              this.Cells.AddRange(newCells);
            }
          }
        }
        this.SortAxisElements();

        return expandChanges;
      }
      catch (Exception ex)
      {
        // Errors name the given sheet name, or the sheet key when that name is null.
        throw new Exception("Error expanding group on sheet '" + (firstSheetName ?? this.SheetKey) + "'", ex);
      }
    }

  }
}
