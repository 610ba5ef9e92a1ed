using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Types;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Metadata;

/// <summary>
/// The outcome of writing one cube cell; TransactionId is the change set the value was written in.
/// </summary>
public class SoltaRoCubeCellUpdateResultDto
{
    public string OriginalReferenceId { get; set; }

    public bool Result { get; set; }

    public bool IsReadOnly { get; set; }

    public CubeValueNoWriteReason NoWriteReason { get; set; }

    public string ErrorMessage { get; set; }

    public string TransactionId { get; set; }
}
