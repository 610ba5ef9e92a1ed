using System.Collections.Generic;

namespace ElneNia.SoltaRo.AddIn.Data.Cache
{
    /// <summary>
    /// A journal entry definition on a worksheet: the cube and, for each part of the entry, the
    /// reference (or constant) on the sheet that holds it. Stored in the sheet as sheet-level names
    /// "_CW.JE.[key].[field]" holding the text of each setting.
    /// </summary>
    public class EntryDefinition
    {
        public const string NamePrefix = "_CW.JE.";

        public string Name { get; set; }
        public string Cube { get; set; }
        public string Id { get; set; }
        public string Description { get; set; }
        public string Group { get; set; }
        public string Debits { get; set; }
        public string Credits { get; set; }
        public string Comments { get; set; }
        public List<EntryDefinitionElem> SessionElems { get; set; } = new List<EntryDefinitionElem>();
        public List<EntryDefinitionElem> HeaderElems { get; set; } = new List<EntryDefinitionElem>();
        public List<EntryDefinitionElem> LineElems { get; set; } = new List<EntryDefinitionElem>();

        /// <summary>
        /// The field names and values under which the definition is stored in the sheet.
        /// </summary>
        internal IEnumerable<KeyValuePair<string, string>> GetStoredFields()
        {
            yield return new KeyValuePair<string, string>("Name", Name);
            yield return new KeyValuePair<string, string>("Cube", Cube);
            yield return new KeyValuePair<string, string>("Id", Id);
            yield return new KeyValuePair<string, string>("Description", Description);
            yield return new KeyValuePair<string, string>("Group", Group);
            yield return new KeyValuePair<string, string>("Debits", Debits);
            yield return new KeyValuePair<string, string>("Credits", Credits);
            yield return new KeyValuePair<string, string>("Comments", Comments);
            foreach (var (kind, elems) in new[] { ("S", SessionElems), ("H", HeaderElems), ("L", LineElems) })
            {
                for (var i = 0; i < elems.Count; i++)
                {
                    yield return new KeyValuePair<string, string>(kind + (i + 1) + ".Dimension", elems[i].Dimension);
                    yield return new KeyValuePair<string, string>(kind + (i + 1) + ".Element", elems[i].Element);
                }
            }
        }

        /// <summary>
        /// Sets one stored field, the counterpart of GetStoredFields; unknown fields are ignored.
        /// </summary>
        internal void SetStoredField(string field, string value)
        {
            switch (field)
            {
                case "Name": Name = value; return;
                case "Cube": Cube = value; return;
                case "Id": Id = value; return;
                case "Description": Description = value; return;
                case "Group": Group = value; return;
                case "Debits": Debits = value; return;
                case "Credits": Credits = value; return;
                case "Comments": Comments = value; return;
            }

            var dot = field.IndexOf('.');
            if (field.Length < 2 || dot < 2 || !int.TryParse(field.Substring(1, dot - 1), out var index) || index < 1) return;
            var elems = field[0] == 'S' ? SessionElems : field[0] == 'H' ? HeaderElems : field[0] == 'L' ? LineElems : null;
            if (elems == null) return;
            while (elems.Count < index) elems.Add(new EntryDefinitionElem());
            if (field.EndsWith(".Dimension")) elems[index - 1].Dimension = value;
            else if (field.EndsWith(".Element")) elems[index - 1].Element = value;
        }
    }

    /// <summary>
    /// One dimension of an entry definition and the sheet reference of its element(s).
    /// </summary>
    public class EntryDefinitionElem
    {
        public string Dimension { get; set; }
        public string Element { get; set; }
    }
}
