/*
 * Holds a report location as an id type plus a cell row and column, read from XML with -1 for any
 * missing attribute, and renders it as text. ToString treats a row of 0 as a whole column and a
 * column of 0 as a whole row.
 */
using System.Xml;
using ElneNia.Utils.Static;

namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.AocReport.Model
{
    public class Location
    {
        public static Location CreateInstance(XmlNode? node)
        {
            if (node == null)
            {
                return null;
            }

            return new Location(node);
        }

        public int IdType { get; set; }
        public int CellAddressRow { get; set; }
        public int CellAddressCol { get; set; }


        public Location()
        {
        }

       
        Location(XmlNode node)
        {
            IdType = node.Select("id/@type", -1);
            CellAddressRow = node.Select("cellAddress/@row", -1);
            CellAddressCol = node.Select("cellAddress/@column", -1);
        }

        public Location Clone()
        {
            return new Location()
            {
                IdType = this.IdType,
                CellAddressRow = this.CellAddressRow,
                CellAddressCol = this.CellAddressCol
            };
        }

        public override string ToString()
        {
            // Row is checked first, so row 0 with column 3 prints "Column 3" and both zero prints
            // "Column 0". All other pairs, including -1 values, go to Utility.GetCellAddress.
            if (CellAddressRow == 0)
            {
                return "Column " + CellAddressCol;
            }

            if (CellAddressCol == 0)
            {
                return "Row " + CellAddressRow;
            }

            return Utility.GetCellAddress(CellAddressRow, CellAddressCol, false);
        }
    }
}
