/*
 * Helpers for the TM1 REST client types that check an element's type against an expected member
 * type, map member types to element types, and flatten a Cellset into a three-dimensional grid for
 * display. ToViewData walks the cells in order and fills in values, plus member labels on the
 * first column and row that it gets from the axis tuples through ParseMemberName. The
 * ParseMemberName overloads strip hierarchy prefixes and brackets from unique names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ElneNia.SoltaRo.Plugin.TM1.Services.Utils;
using ElneNia.TM1.REST.Server;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.API.Utils
{
    internal static class NativeRestTM1Utils
    {
        /// <summary>
        /// True only for a non-null element whose type agrees with the expected one; element types
        /// other than consolidated, numeric or string pass for any expectation.
        /// </summary>
        internal static bool ValidateMemberType(IElement element, PAMemberTypes expectedType)
        {
            return element != null &&
                   !(element.Type == ElementType.Consolidated &&
                     expectedType != PAMemberTypes.Consolidated) &&
                   !(element.Type == ElementType.Numeric
                     && expectedType != PAMemberTypes.Simple) &&
                   !(element.Type == ElementType.String
                     && expectedType != PAMemberTypes.String);
        }

        /// <summary>
        /// Anything but Consolidated or String, including Simple, maps to Numeric.
        /// </summary>
        public static ElementType ToElementType(this PAMemberTypes value)
        {
            switch (value)
            {
                case PAMemberTypes.Consolidated:
                    return ElementType.Consolidated;
                case PAMemberTypes.String:
                    return ElementType.String;
                default:
                    return ElementType.Numeric;
            }
        }

        internal static object[,,] ToViewData(this Cellset cellset)
        {
            if (cellset?.Axes == null) return null;
            // Axis 1 supplies the rows and their label columns, and axis 0 the columns and their
            // header rows; with fewer than two axes every extent is zero.
            var titleWidth = cellset.Axes.Count >= 2 ? cellset.Axes[1].HierarchyNames.Count : 0;
            var titleHeight = cellset.Axes.Count >= 2 ? cellset.Axes[0].HierarchyNames.Count : 0;
            var dataCountX = cellset.Axes.Count >= 2 ? cellset.Axes[1].TupleCount : 0;
            var dataCountY = cellset.Axes.Count >= 2 ? cellset.Axes[0].TupleCount : 0;

            if (cellset.Cells.Count == 0)
            {
                // With no cells, a grid with zero rows but the full column width is returned.
                return new object[0, dataCountY + titleWidth, 2];
            }

            // Slot 0 of the last dimension holds the value kind and slot 1 the value; for example,
            // 3 row tuples, 4 column tuples and one hierarchy per axis give a 4 by 5 by 2 grid.
            var viewData = new object[dataCountX + titleHeight, dataCountY + titleWidth, 2];

            if (dataCountX + titleHeight == 0 || dataCountY + titleWidth == 0)
            {
                return viewData;
            }

            var rowCount = 0;
            var colCount = 0;

            foreach (var cell in cellset.Cells)
            {
                // Null counts as a string value, so a null cell is stored as an empty string.
                var valueType = cell.Value is string || cell.Value == null
                    ? PAViewValueTypes.StringValue
                    : PAViewValueTypes.NumericValue;

                viewData[rowCount + titleHeight, colCount + titleWidth, 0] = valueType;
                viewData[rowCount + titleHeight, colCount + titleWidth, 1] = cell.Value ??
                    ((valueType == PAViewValueTypes.NumericValue) ? 0d : (object)"");

                // Row labels are written once per row, at that row's first cell, from the matching
                // row tuple.
                if (colCount == 0)
                {
                    for (var j = 0; j < titleWidth; j++)
                    {
                        viewData[rowCount + titleHeight, colCount + j, 0] = PAViewValueTypes.MemberLabel;
                        viewData[rowCount + titleHeight, colCount + j, 1] =
                            NativeRestTM1Utils.ParseMemberName(cellset.Axes[1].HierarchyNames[j],
                                    cellset.Axes[1].Tuples[rowCount].Members);
                    }
                }

                // Column headers are written only while the first data row is being filled.
                if (rowCount == 0)
                {
                    for (var i = 0; i < titleHeight; i++)
                    {
                        viewData[rowCount + i, colCount + titleWidth, 0] = PAViewValueTypes.MemberLabel;
                        viewData[rowCount + i, colCount + titleWidth, 1] =
                                    NativeRestTM1Utils.ParseMemberName(cellset.Axes[0].HierarchyNames[i],
                                                cellset.Axes[0].Tuples[colCount].Members);
                    }
                }

                // Cells are taken as row-major: after the last column, the position wraps to the
                // start of the next row.
                if (colCount == dataCountY - 1)
                {
                    colCount = 0;
                    rowCount++;
                }
                else
                {
                    colCount++;
                }
            }

            // Blanks the top-left corner where the header rows meet the label columns.
            for (var i = 0; i < titleHeight; i++)
            {
                for (var j = 0; j < titleWidth; j++)
                {
                    viewData[i, j, 0] = PAViewValueTypes.TopCornerWhiteSpace;
                    viewData[i, j, 1] = "";
                }
            }

            return viewData;
        }

        internal static string ParseMemberName(string hierarchyUniqueName, List<string> memberKeysForCell)
        {
            var hierarchyNameInCell = memberKeysForCell.FirstOrDefault(m =>
                m.StartsWith(hierarchyUniqueName));
            // Skips the hierarchy name plus two characters and drops the last one, so "[D].[H]"
            // within "[D].[H].[Jan]" yields "Jan"; no match gives null.
            return hierarchyNameInCell?.Substring(hierarchyUniqueName.Length + 2,
                hierarchyNameInCell.Length - hierarchyUniqueName.Length - 3);
        }

        internal static string ParseMemberName(string hierarchyUniqueName, List<CellsetTupleMember> memberKeysForCell)
        {
            // Keeps everything up to and including the bracket before the first "].[", so
            // "[D].[H]" becomes "[D]", and matches tuple members by that dimension prefix.
            var hierarchyName = hierarchyUniqueName.Substring(0,
              1 + hierarchyUniqueName.IndexOf("].[",
                  StringComparison.Ordinal));

            var hierarchyNameInCell = memberKeysForCell.FirstOrDefault(m =>
                m.UniqueName.StartsWith(hierarchyName));
            return hierarchyNameInCell?.Name;
        }

        internal static string ParseMemberName(string memberUniqueName)
        {
            // Takes the text after the last "]." without its brackets, so "[D].[H].[Jan]" gives
            // "Jan"; null or a name without "]." is returned unchanged.
            var indexLastPartition = memberUniqueName?.LastIndexOf("].") ?? -1;
            if (indexLastPartition >= 0)
            {
                return memberUniqueName?.Substring(indexLastPartition + 3,
                    memberUniqueName.Length - indexLastPartition - 4);
            }
            return memberUniqueName;
        }
    }
}
