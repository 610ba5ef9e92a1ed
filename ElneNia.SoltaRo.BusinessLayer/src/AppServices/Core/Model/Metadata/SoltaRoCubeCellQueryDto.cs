namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Core.Model.Metadata;

/// <summary>
/// One cube cell to read: a member per cube dimension (keyed by dimension name) and the caller's
/// reference, which comes back on the value.
/// </summary>
public class SoltaRoCubeCellQueryDto
{
    public Dictionary<string, string> MemberNames { get; set; }

    public string ReferenceId { get; set; }
}
