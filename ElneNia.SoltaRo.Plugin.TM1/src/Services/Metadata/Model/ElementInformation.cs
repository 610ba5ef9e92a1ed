/*
 * ElementInfo holds one element's metadata and its display state. The display level, ancestry
 * level and three tree flags are unpacked from one packed integer, and the expand/collapse and
 * sibling-shape properties are derived from them. TupleMemberInfo names a single tuple member by
 * dimension, hierarchy and element.
 */
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.TM1.Services.Utils;

namespace ElneNia.SoltaRo.Plugin.TM1.Services.Metadata.Model
{
    public class ElementInfo
    {
        public int Ordinal { get; set; }
        public int Index { get; set; }
        public string Name { get; set; }
        public string UniqueName { get; set; }
        public string DisplayName { get; set; }
        public PAMemberTypes BaseType { get; set; }
        public PATupleMemberTypes SetType { get; set; }
        public int Level { get; set; }
        public Dictionary<string, object> Attributes { get; set; }
        public int DisplayLevel { get; set; }
        public int AncestryLevel { get; set; }
        public bool IsDrilledDown { get; set; }
        public bool HasSiblingsBefore { get; set; }
        public bool HasSiblingsAfter { get; set; }

        /// <summary>
        /// Apply only to non-string elements with Level above 0. IsMinus is true when the element
        /// is drilled down, and IsPlus when it is not.
        /// </summary>
        public bool IsMinus => Level > 0 && IsDrilledDown && BaseType != PAMemberTypes.String;
        public bool IsPlus => Level > 0 && !IsDrilledDown && BaseType != PAMemberTypes.String;
        /// <summary>
        /// IsEll is true when no sibling follows. IsTee is true when the element has siblings after
        /// it but none before.
        /// </summary>
        public bool IsEll => !HasSiblingsAfter;
        public bool IsTee => !HasSiblingsBefore && HasSiblingsAfter;

        public ElementInfo()
        {
        }

        /// <summary>
        /// BitConverter uses the machine's byte order, so bytes[0] is the low byte only on
        /// little-endian hosts. Example: 0x00050302 gives DisplayLevel 2, AncestryLevel 3 and flags
        /// 5, meaning drilled down, no sibling before, sibling after. The top byte is ignored.
        /// </summary>
        public void UpdateFromDisplayInfo(int displayInfo)
        {
            // int displayInfo = (DisplayLevel) | (AncestryLevel << 8) | (flags << 16);
            var bytes = BitConverter.GetBytes(displayInfo);

            DisplayLevel = bytes[0];
            AncestryLevel = bytes[1];

            var flags = bytes[2];
            IsDrilledDown = IsBitSet(flags, 0);
            HasSiblingsBefore = IsBitSet(flags, 1);
            HasSiblingsAfter = IsBitSet(flags, 2);
        }

        /// <summary>
        /// Tests bit offset of the byte, counting from the least significant bit at 0.
        /// </summary>
        private bool IsBitSet(byte byteToCheck, int offset)
        {
            return (byteToCheck & (0x0001 << offset)) != 0;
        }
    }

    public class TupleMemberInfo
    {
        public TupleMemberInfo(string dimensionName, string hierarchyName, string elementName)
        {
            this.DimensionName = dimensionName;
            this.HierarchyName = hierarchyName;
            this.ElementName = elementName;
        }
        public string DimensionName { get; set; }
        public string HierarchyName { get; set; }
        public string ElementName { get; set; }
    }
}
