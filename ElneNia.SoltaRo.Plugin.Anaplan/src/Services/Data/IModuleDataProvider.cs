/*
 * Serves one module's metadata and data. Dimensions, line items and member names are available for
 * lookups. LoadData reads cells along row, column and page axes with cancellation, and PostData
 * writes a mutation request.
 */
using ElneNia.SoltaRo.Plugin.Anaplan.Services.API.Model;
using ElneNia.SoltaRo.Plugin.Anaplan.Services.Data.Model;

namespace ElneNia.SoltaRo.Plugin.Anaplan.Services.Data;

public interface IModuleDataProvider
{
    string WorkspaceId { get;}
    string ModelId { get;}
    long ModuleId { get; }
    bool IsLoaded { get; }
    List<ModuleDimension> Dimensions { get; }
    List<LineItem> LineItems { get; }
    void LoadMetadata();
    void RefreshModule();
    AnaplanDataResult LoadData(AxisQuery rowsAxis, AxisQuery colsAxis, AxisQuery pagesAxis, CancellationToken cancellationToken);
    ModuleDimension GetDimension(long dimensionId);
    List<DimensionMember> GetMembers(long dimensionId, List<long> memberIds);
    MemberSelection GetDimensionAndMember(long id);
    void PostData(PostMutationRequest request);
    List<long> GetDimensionListIncludingLineItems();
    string GetDimensionName(long dimensionId);
    string GetMemberName(long dimensionId, long memberid);
}
