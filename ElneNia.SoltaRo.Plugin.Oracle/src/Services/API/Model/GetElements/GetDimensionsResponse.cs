/*
 * Shapes one element of a listing: its name, paths, level, generation, storage and validity flags,
 * and its children and links.
 */
namespace ElneNia.SoltaRo.Plugin.Oracle.Services.API.Model.GetElements;

public class GetDimensionsResponse
{
    public string DimName { get; set; }
    public List<string> UsedIn { get; set; }
    public string DataStorage { get; set; }
    public int ObjectType { get; set; }
    public string DisplayPath { get; set; }
    public bool TwoPass { get; set; }
    public int Generation { get; set; }
    public bool InvalidDueToValidIntersection { get; set; }
    public string AliasPath { get; set; }
    public int Level { get; set; }
    public string OldName { get; set; }
    public string DataType { get; set; }
    /// <summary>
    /// Child items use the Child type; Link below is this namespace's own three-field version.
    /// </summary>
    public List<Child> Children { get; set; }
    public bool Valid { get; set; }
    public string Name { get; set; }
    /// <summary>
    /// The identifier is kept as a string, not parsed into a number.
    /// </summary>
    public string ID { get; set; }
    public string Path { get; set; }
    public List<Link> Links { get; set; }
    
}

public class Link
{
    public string Rel { get; set; }
    public string Href { get; set; }
    public string Action { get; set; }
}
