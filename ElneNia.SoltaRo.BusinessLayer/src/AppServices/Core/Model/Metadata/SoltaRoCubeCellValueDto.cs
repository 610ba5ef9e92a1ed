using ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Types;

namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Metadata;

/// <summary>
/// The value read from one cube cell, with whether and why it cannot be written.
/// </summary>
public class SoltaRoCubeCellValueDto
{
    public string OriginalReferenceId { get; set; }

    public CubeValueType ValueType { get; set; }

    public double NumericValue { get; set; }

    public string StringValue { get; set; }

    public bool IsReadOnly { get; set; }

    public CubeValueNoWriteReason NoWriteReason { get; set; }

    public bool CrAsNegative { get; set; }

    public string ErrorMessage { get; set; }
}
