/*
 * Parses, holds and writes back one Anaplan cell address stored as a pipe-delimited string of
 * workspace, model, module, semicolon-separated dimension ids, semicolon-separated member ids and
 * value. ParseVectorKey reads that string and GetCustomPropValue writes the same layout back out.
 * Each constructor pairs dimensions and members by position into a lookup.
 * GetMembersInDimensionOrder uses that lookup to return member ids in the order a module lists its
 * dimensions. GroupKey joins the first three fields so that cells of one module can be gathered
 * together.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using ElneNia.Utils.Static.LinqExtensions.Net6;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Datasource.Calculation.CalcService;

public class AnaplanCellTuple
{
    /// <summary>
    /// The string needs exactly six fields, so a value that itself contains a pipe fails here. For
    /// "w1|m1|42|5;2|50;20|3.5" the result has module 42, dimensions [5,2], members [50,20] and the
    /// decimal 3.5. A value that does not parse as a decimal stays a string.
    /// </summary>
    public static AnaplanCellTuple ParseVectorKey(string property)
    {
        var splitOnPipe = property.Split('|');
        if (splitOnPipe.Length != 6)
            throw new System.Exception(
                $"Invalid Anaplan Input Custom Property. Expected 6 items, found: {splitOnPipe.Length}. '{property}'");

        var itemIndex = 0;
        var workspaceId = splitOnPipe[itemIndex++];
        var modelId = splitOnPipe[itemIndex++];
        var moduleIdString = splitOnPipe[itemIndex++];
        var dimensions = splitOnPipe[itemIndex++].Split(';').ToList();
        var members = splitOnPipe[itemIndex++].Split(';').ToList();
        object valueObject = splitOnPipe[itemIndex];

        // Decimal.TryParse without a culture argument uses the current culture, so the same text
        // can parse differently under cultures with different decimal separators.
        if (Decimal.TryParse(valueObject.ToString(), out decimal valueNumeric))
        {
            valueObject = valueNumeric;
        }

        var memberIds = ParseListAsLongs(members);
        if (memberIds == null)
            throw new System.Exception("Failed to load member list from: " + property);

        var dimensionsIds = ParseListAsLongs(dimensions);
        if (dimensionsIds == null)
            throw new System.Exception("Failed to load dimension list from: " + property);

        if (long.TryParse(moduleIdString, out long moduleId) == false)
            throw new System.Exception("Failed to moduleId list from: " + property);

        return new AnaplanCellTuple(workspaceId, modelId, moduleId, dimensionsIds, memberIds, valueObject);
    }

    /// <summary>
    /// Any entry that is not a long makes the whole list null, and that includes the single empty
    /// entry that Split yields for an empty field. Failure is marked with -1, so an entry of -1
    /// also gives null.
    /// </summary>
    private static List<long>? ParseListAsLongs(List<string> list)
    {
        var longList = list.Select(x => long.TryParse(x, out var xlong) ? xlong : -1).ToList();
        return longList.Any(x => x == -1) ? null : longList;
    }
    public string SheetName { get; set; }
    public int Row { get; set; }
    public int Column { get; set; }
    public string WorkspaceId { get; set; }
    public string ModelId { get; set; }
    public long ModuleId { get; set; }
    public List<long> Dimensions { get; set; }
    public List<long> Members { get; set; }
    public object Value { get; set; }

    public string GroupKey => $"{WorkspaceId}|{ModelId}|{ModuleId}";

    private Dictionary<long, long> _memberLookup;

    public AnaplanCellTuple(string sheet, int row, int column, string workspaceId, string modelId,
        long moduleId,
        List<long> dimensions, List<long> members, object oldValue)
    {
        SheetName = sheet;
        Row = row;
        Column = column;
        WorkspaceId = workspaceId;
        ModelId = modelId;
        ModuleId = moduleId;
        Dimensions = dimensions;
        Members = members;
        Value = oldValue;
        // Pairs Dimensions[i] with Members[i]. Fewer members than dimensions throws
        // ArgumentOutOfRangeException, extra members are left out, and a repeated dimension id
        // makes ToDictionary throw.
        _memberLookup = Enumerable.Range(0, Dimensions.Count).ToDictionary(idx => Dimensions[idx], idx => Members[idx]);
    }

    /// <summary>
    /// ParseVectorKey uses this constructor, so SheetName stays null and Row and Column stay 0.
    /// </summary>
    public AnaplanCellTuple(string workspaceId, string modelId, long moduleId, List<long> dimensions, List<long> members,
        object oldValue)
    {
        WorkspaceId = workspaceId;
        ModelId = modelId;
        ModuleId = moduleId;
        Dimensions = dimensions;
        Members = members;
        Value = oldValue;
        _memberLookup = Enumerable.Range(0, Dimensions.Count).ToDictionary(idx => Dimensions[idx], idx => Members[idx]);
    }


    public List<long> GetMembersInDimensionOrder(List<long> requestDimensions)
    {
        if (Members.Count != requestDimensions.Count)
        {
            throw new System.Exception($"Invalid member list, expected {requestDimensions.Count} items but found {Members.Count} items.");
        }

        // Both lists are sorted before joining, so they are compared regardless of order.
        // Dimensions [5,2] against a request of [2,5] pass, and with members [50,20] the result is
        // [20,50].
        var workbookDimensions = Dimensions.OrderBy(x => x).ToDelimitedList(", ");
        var moduleDimensions = requestDimensions.OrderBy(x => x).ToDelimitedList(", ");

        if (moduleDimensions != workbookDimensions)
        {
            throw new System.Exception("Module dimensionality changed. Module:" + moduleDimensions + " Workbook:" + workbookDimensions);
        }

        return requestDimensions.Select(x => _memberLookup.GetValueOrDefault(x, -1)).ToList();
    }

    public string GetCustomPropValue()
    {
        return $"{WorkspaceId}|{ModelId}|{ModuleId}|{Dimensions.ToDelimitedList(";")}|{Members.ToDelimitedList(";")}|{Value}";
    }
}
