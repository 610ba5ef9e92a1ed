using Aspose.Cells;
using Newtonsoft.Json;
using ElneNia.SoltaRo.Plugin.Anaplan.Services.Data.Model;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Services.ReportParser.Model;

/// <summary>
/// The add-in's views of a workbook, read from the JSON list in its web extension property
/// "anaplanViews"; each view names the sheet it stands on. Sheets without views are left out.
/// </summary>
public class AnaplanReport
{
    public const string PropertyName = "anaplanViews";

    [JsonIgnore]
    public Workbook Workbook { get; }

    public List<AnaplanWorksheet> AnaplanSheets { get; }

    public AnaplanReport(Workbook workbook)
    {
        Workbook = workbook;

        var json = workbook.Worksheets.WebExtensions.SelectMany(x => x.Properties).FirstOrDefault(x => x.Name == PropertyName)?.Value;
        var views = json == null ? [] : JsonConvert.DeserializeObject<List<View>>(json);

        AnaplanSheets = views.GroupBy(x => x.SheetName)
            .Select(x => new AnaplanWorksheet(workbook.Worksheets[x.Key] ?? throw new Exception($"Anaplan view sheet '{x.Key}' is missing"), x.ToList()))
            .ToList();
    }
}

public class AnaplanWorksheet
{
    [JsonIgnore]
    public Worksheet Worksheet { get; }

    public List<View> Views { get; }

    public AnaplanWorksheet(Worksheet worksheet, List<View> views)
    {
        Worksheet = worksheet;
        Views = views;
        Views.ForEach(x => x.AnaplanWorksheet = this);
    }
}

/// <summary>
/// One module view placed on a sheet: the members chosen for each dimension on rows, columns
/// and pages.
/// </summary>
public class View
{
    [JsonProperty("id")] public string Id { get; set; }
    [JsonProperty("sheet")] public string SheetName { get; set; }
    [JsonProperty("name")] public string ViewName { get; set; }
    [JsonProperty("workspaceId")] public Guid WorkspaceId { get; set; }
    [JsonProperty("workspaceName")] public string WorkSpaceName { get; set; }
    [JsonProperty("modelId")] public Guid ModelId { get; set; }
    [JsonProperty("modelName")] public string ModelName { get; set; }
    [JsonProperty("moduleId")] public long ModuleId { get; set; }
    [JsonProperty("moduleName")] public string ModuleName { get; set; }
    [JsonProperty("rows")] public List<ViewAxisItem> PersistentRowData { get; set; } = [];
    [JsonProperty("columns")] public List<ViewAxisItem> PersistentColumnData { get; set; } = [];
    [JsonProperty("pages")] public List<ViewAxisItem> PersistentPageData { get; set; } = [];

    [JsonIgnore]
    public AnaplanWorksheet AnaplanWorksheet { get; set; }

    public AxisQuery ToQueryAxis(List<ViewAxisItem> items)
    {
        return new AxisQuery(items.Select(x => x.DimensionId).ToList(), items.Select(x => x.MemberIds.ToList()).ToList());
    }

    /// <summary>
    /// A page shows one member of each of its dimensions: the first chosen.
    /// </summary>
    public AxisQuery ToPageQueryAxis(List<ViewAxisItem> items)
    {
        return new AxisQuery(items.Select(x => x.DimensionId).ToList(), items.Select(x => x.MemberIds.Take(1).ToList()).ToList());
    }
}

public class ViewAxisItem
{
    [JsonProperty("dimensionId")] public long DimensionId { get; set; }
    [JsonProperty("memberIds")] public List<long> MemberIds { get; set; } = [];
}
