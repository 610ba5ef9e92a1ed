// Stand-in for a TM1 / Planning Analytics server: the model (cubes, dimensions, cells, processes,
// chores, users, application folders) read from a JSON file, and the rules it computes with.
using Newtonsoft.Json;

namespace TM1Server;

public class Model
{
    public string ServerName { get; set; } = "Planning";
    /// <summary>
    /// This is a fixed default unless the model file sets one, whereas a real server reports the
    /// version it is running.
    /// </summary>
    public string ProductVersion { get; set; } = "11.8.02300.4";
    public List<UserDef> Users { get; set; } = new();
    public List<DimensionDef> Dimensions { get; set; } = new();
    public List<CubeDef> Cubes { get; set; } = new();
    public List<ViewDef> Views { get; set; } = new();
    public List<CellDef> Cells { get; set; } = new();
    public List<ProcessDef> Processes { get; set; } = new();
    public List<ChoreDef> Chores { get; set; } = new();
    public FolderDef ApplicationFolders { get; set; } = new();

    public static Model Load(string path) => JsonConvert.DeserializeObject<Model>(File.ReadAllText(path));

    /// <summary>Names compare as the server's do: ignoring case and spaces.</summary>
    public static bool Same(string a, string b) =>
        string.Equals(a?.Replace(" ", ""), b?.Replace(" ", ""), StringComparison.OrdinalIgnoreCase);

    public DimensionDef Dimension(string name) => Dimensions.FirstOrDefault(d => Same(d.Name, name));
    public CubeDef Cube(string name) => Cubes.FirstOrDefault(c => Same(c.Name, name));
}

public class UserDef { public string Name { get; set; } public string Password { get; set; } public List<string> Groups { get; set; } = new(); }
public class AttributeDef { public string Name { get; set; } public string Type { get; set; } = "String"; }
public class EdgeDef { public string Parent { get; set; } public string Child { get; set; } public double Weight { get; set; } = 1; }
public class SubsetDef { public string Name { get; set; } public List<string> Elements { get; set; } = new(); }
public class ElementDef { public string Name { get; set; } public string Type { get; set; } = "Numeric"; }
public class CubeDef { public string Name { get; set; } public List<string> Dimensions { get; set; } = new(); public string Rules { get; set; } = ""; }
public class ViewDef { public string Cube { get; set; } public string Name { get; set; } }
public class CellDef { public string Cube { get; set; } public List<string> Tuple { get; set; } public object Value { get; set; } }
public class ParameterDef { public string Name { get; set; } public string Prompt { get; set; } = ""; public string Value { get; set; } = ""; public string Type { get; set; } = "String"; }
public class WriteDef { public string Cube { get; set; } public List<string> Tuple { get; set; } public string Value { get; set; } }
public class ProcessDef { public string Name { get; set; } public List<ParameterDef> Parameters { get; set; } = new(); public WriteDef Writes { get; set; } }
public class ChoreStepDef { public string Process { get; set; } public Dictionary<string, string> Parameters { get; set; } = new(); }
public class ChoreDef { public string Name { get; set; } public List<ChoreStepDef> Steps { get; set; } = new(); }
public class DocumentDef
{
    public string Name { get; set; }
    public string Content { get; set; } = "";
    /// <summary>Binary content (a workbook), base64; without it the document holds Content as text.</summary>
    public string ContentBase64 { get; set; }
    public byte[] Bytes => ContentBase64 != null ? Convert.FromBase64String(ContentBase64) : System.Text.Encoding.UTF8.GetBytes(Content);
}
public class FolderDef { public string Name { get; set; } = ""; public List<FolderDef> Folders { get; set; } = new(); public List<DocumentDef> Documents { get; set; } = new(); }

public class DimensionDef
{
    public string Name { get; set; }
    public List<ElementDef> Elements { get; set; } = new();
    public List<EdgeDef> Edges { get; set; } = new();
    public List<AttributeDef> Attributes { get; set; } = new();
    public Dictionary<string, Dictionary<string, object>> AttributeValues { get; set; } = new();
    public List<SubsetDef> Subsets { get; set; } = new();

    public ElementDef Element(string name) => Elements.FirstOrDefault(e => Model.Same(e.Name, name));
    public int IndexOf(ElementDef e) => Elements.IndexOf(e) + 1;
    public List<EdgeDef> Children(string parent) => Edges.Where(e => Model.Same(e.Parent, parent)).ToList();
    public List<EdgeDef> Parents(string child) => Edges.Where(e => Model.Same(e.Child, child)).ToList();

    /// <summary>Level 0 for leaves; a consolidation is one above its highest child.</summary>
    public int Level(string element)
    {
        var children = Children(element);
        return children.Count == 0 ? 0 : 1 + children.Max(c => Level(c.Child));
    }

    public int Depth => Elements.Count == 0 ? 0 : Elements.Max(e => Level(e.Name)) + 1;
}
