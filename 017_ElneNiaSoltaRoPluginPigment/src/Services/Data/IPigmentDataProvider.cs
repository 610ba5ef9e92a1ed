using ElneNia.SoltaRo.Plugin.Pigment.Services.Calculation;


namespace ElneNia.SoltaRo.Plugin.Pigment.Services.Data;

public interface IPigmentDataProvider
{
    /// <summary>
    /// Synchronous; cancellation relies only on the passed token.
    /// </summary>
    PigmentDataResult LoadData(PigmentQuery query, CancellationToken cancellationToken);
}
