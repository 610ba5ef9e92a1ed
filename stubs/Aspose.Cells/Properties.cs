// Stand-in for Aspose.Cells: custom document properties (kept by ClosedXML) and worksheet custom properties
// (read from and written to the file's customProperties parts, see Output.cs).
using ClosedXML.Excel;

namespace Aspose.Cells.Properties
{
    public class DocumentProperty
    {
        internal DocumentProperty(string name, object value) { Name = name; Value = value; }
        public string Name { get; }
        public object Value { get; set; }
        /// <summary>
        /// This is always false and Source is always null, so no property counts as linked to
        /// content here. Aspose.Cells reports true for a property added with AddLinkToContent.
        /// </summary>
        public bool IsLinkedToContent => false;
        public string Source => null;
        /// <summary>
        /// Both double and int give Number here, and Add stores an int as a double, so a property
        /// added as an int reads back as a double. Aspose.Cells gives Double for floating values
        /// and Number for integers.
        /// </summary>
        public PropertyType Type => Value switch { bool => PropertyType.Boolean, DateTime => PropertyType.DateTime, double or int => PropertyType.Number, _ => PropertyType.String };
        public override string ToString() => Convert.ToString(Value, System.Globalization.CultureInfo.InvariantCulture);
    }

    public enum PropertyType { Boolean, DateTime, Double, Number, String, Blob, None }

    public class CustomDocumentPropertyCollection : IEnumerable<DocumentProperty>
    {
        private readonly XLWorkbook _x;
        internal CustomDocumentPropertyCollection(XLWorkbook x) => _x = x;
        private List<DocumentProperty> All() => _x.CustomProperties.Select(p => new DocumentProperty(p.Name, p.Value)).ToList();
        public int Count => _x.CustomProperties.Count();
        public DocumentProperty this[int index] => All()[index];
        public DocumentProperty this[string name] => All().FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        public bool Contains(string name) => this[name] != null;
        public DocumentProperty Add(string name, string value) => Set(name, value);
        public DocumentProperty Add(string name, int value) => Set(name, (double)value);
        public DocumentProperty Add(string name, double value) => Set(name, value);
        public DocumentProperty Add(string name, bool value) => Set(name, value);
        public DocumentProperty Add(string name, DateTime value) => Set(name, value);
        private DocumentProperty Set(string name, object value)
        {
            Remove(name);
            _x.CustomProperties.Add(name, value);
            return this[name];
        }
        public void Remove(string name) { var p = this[name]; if (p != null) _x.CustomProperties.Delete(p.Name); }
        public void RemoveAt(int index) => Remove(this[index].Name);
        public void Clear() { foreach (var p in All()) Remove(p.Name); }
        /// <summary>Updates properties linked to a cell range from that range; the stand-in loads no linked properties, so none change.</summary>
        public void UpdateLinkedPropertyValue() { }
        public IEnumerator<DocumentProperty> GetEnumerator() => All().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class BuiltInDocumentPropertyCollection
    {
        private readonly XLWorkbook _x;
        internal BuiltInDocumentPropertyCollection(XLWorkbook x) => _x = x;
        public string Author { get => _x.Properties.Author; set => _x.Properties.Author = value; }
        public string Title { get => _x.Properties.Title; set => _x.Properties.Title = value; }
        public string Subject { get => _x.Properties.Subject; set => _x.Properties.Subject = value; }
        public string Comments { get => _x.Properties.Comments; set => _x.Properties.Comments = value; }
        public string Company { get => _x.Properties.Company; set => _x.Properties.Company = value; }
        public string Keywords { get => _x.Properties.Keywords; set => _x.Properties.Keywords = value; }
        public string LastSavedBy { get => _x.Properties.LastModifiedBy; set => _x.Properties.LastModifiedBy = value; }
    }

    public class CustomProperty
    {
        internal CustomProperty(string name, string value) { Name = name; Value = value; }
        public string Name { get; set; }
        public string Value { get; set; }
    }

    /// <summary>A worksheet's custom properties, in the order they were added.</summary>
    public class CustomPropertyCollection : IEnumerable<CustomProperty>
    {
        private readonly List<CustomProperty> _items = new();
        public int Count => _items.Count;
        public CustomProperty this[int index] => _items[index];
        public CustomProperty this[string name] => _items.FirstOrDefault(p => p.Name == name);
        public int Add(string name, string value)
        {
            var p = this[name];
            if (p != null) { p.Value = value; return _items.IndexOf(p); }
            _items.Add(new CustomProperty(name, value));
            return _items.Count - 1;
        }
        public int IndexOf(string name) => _items.FindIndex(p => p.Name == name);
        public int IndexOf(CustomProperty property) => _items.IndexOf(property);
        public bool Contains(string name) => IndexOf(name) >= 0;
        public void RemoveAt(int index) => _items.RemoveAt(index);
        public void Remove(string name) { var i = IndexOf(name); if (i >= 0) _items.RemoveAt(i); }
        public void Clear() => _items.Clear();
        public IEnumerator<CustomProperty> GetEnumerator() => _items.ToList().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
