using ElneNia.SoltaRo.Plugin.Pigment.Services.Calculation;


namespace ElneNia.SoltaRo.Plugin.Pigment.Services.Data;

public interface IPigmentDataProvider
{
    /// <summary>
    /// Synchronous; cancellation relies only on the passed token.
    /// </summary>
    PigmentDataResult LoadData(PigmentQuery query, CancellationToken cancellationToken);

    /// <summary>Writes one value back to the cell that the tuple names.</summary>
    void SaveData(PigmentInputTuple input, object value, CancellationToken cancellationToken);
}
