/*
 * Immutable record of an element's name, code, short name and sheet name, where code and short
 * name default to empty strings when omitted.
 */
namespace ElneNia.SoltaRo.Plugin.Adaptive.Services.Metadata.Model;

internal class ElementName
{
    public ElementName(string sheetName, string name, string code = "", string shortName = "")
    {
        Name      = name;
        Code      = code;
        ShortName = shortName;
        SheetName = sheetName;
    }

    public string Name { get; }
    public string Code { get; }
    public string ShortName { get; }
    public string SheetName { get; }
}
