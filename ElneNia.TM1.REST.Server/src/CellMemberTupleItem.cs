/*
 * Holds one tuple item for a cell, built either from full dimension and hierarchy details or from
 * a bare name.
 */
namespace ElneNia.TM1.REST.Server
{
    public class CellMemberTupleItem : ICellTupleItem
    {
        public CellMemberTupleItem(string dimensionName, string hierarchyName, string memberDisplayName, string memberName)
        {
            Name = memberDisplayName;
            Member = new MemberInfo(dimensionName, hierarchyName, memberDisplayName, memberName);
        }

        public CellMemberTupleItem(string memberName)
        {
            Name = memberName;
        }

        public MemberInfo Member { get; set; }

        public string Name { get; set; }

        /// <summary>
        /// The name-only constructor leaves Member null, so Name "Jan" yields "[Jan]".
        /// </summary>
        public string QualifiedName => Member?.Mun ?? $"[{Name}]";
    }
}
