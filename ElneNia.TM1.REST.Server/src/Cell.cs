using System.Collections.Generic;
using System.Linq;
using ElneNia.TM1.REST.Server.RESTUtils;

namespace ElneNia.TM1.REST.Server
{
  /// <summary>
  /// A single value from a cellset, with the member keys and write-back flags used to decide
  /// whether it may be updated.
  /// </summary>
  public class Cell
  {
    private readonly RESTConnection _connection;

    private Cell()
    {
      CellUpdateableStatus status = CellUpdateableStatus.ReadOnly;
      _ = status.HasFlag(CellUpdateableStatus.ReadOnly);
    }

    /// <summary>
    /// When members are null, MemberKeys stays null rather than becoming an empty list.
    /// </summary>
    internal Cell(RESTConnection cachedConnection, int ordinal, object value, List<IMember> members, bool isError = false) : this()
    {
      _connection = cachedConnection;
      this.Ordinal = ordinal;
      this.Value = value;
      this.Members = members;
      // Each key prefers the element's unique name and falls back to the member's own unique name
      // when the member has no element.
      this.MemberKeys = members?.Select(m => m.Element?.UniqueName ?? m.UniqueName)?.ToList();
      this.IsError = isError;
    }

    /// <summary>
    /// The cell ordinal.
    /// </summary>
    public int Ordinal { get; }
    /// <summary>
    /// The cell value.
    /// </summary>
    public object Value { get; set; }
    /// <summary>
    /// True if an error occurred obtaining the cell value.
    /// </summary>
    public bool IsError { get; }
    /// <summary>
    /// <para>0 Read/write.</para>
    /// <para>1 Read-only.</para>
    /// <para>2 Write-blocked by consolidation (Read only).</para>
    /// <para>4 Write-blocked by rules, feeders, control objects (Read only). Applies to rule-derived cells only.</para>
    /// <para>8 Write-blocked by explicitly locked hierarchy elements (Read only).</para>
    /// <para>
    /// If missing from the response, the server does not have the updateability information populated
    /// for the cell. This can be resolved by populating the updateability information at server startup using the
    /// PrecalculateCellUpateabilityThreshold configuration parameter. For more on updateability, see
    /// Updating Cell Values in TM1 Applications.
    /// </para>
    /// </summary>
    public CellUpdateableStatus? Updateable { get; set; }
    /// <summary>
    /// True if the cell is derived via consolidation.
    /// </summary>
    public bool? IsConsolidated { get; set; }
    /// <summary>
    /// True if the cell is derived via a rule.
    /// </summary>
    public bool? IsRuleDerived { get; set; }
    /// <summary>
    /// The cell member keys. This is only populated after a call to a Tuples Get (single or page)
    /// or by using the <see cref="Cellsets.AddCellset(string, bool, CellRequestOptions)"/> method. When creating a cellset through the
    /// REST API only, this value will be null.
    /// </summary>
    public List<string> MemberKeys { get; set; }
    /// <summary>
    /// The cell members. This is only populated after a call to a Tuples Get (single or page)
    /// or by using the <see cref="Cellsets.AddCellset(string, bool, CellRequestOptions)"/> method. When creating a cellset through the
    /// REST API only, this value will be null.
    /// </summary>
    public List<IMember> Members { get; set; }

    /// <summary>
    /// Determines whether the cell's value can be updated.
    /// Requires the <see cref="RESTConnection.SupportsCellUpdateability"/> property to be set to
    /// True and the <see cref="Updateable"/> value to be set, otherwise <code>False</code> is returned.
    /// </summary>
    /// <returns>True if the cell's value can be updated, otherwise False.</returns>
    public bool IsUpdateSupported()
    {
      // Any flag left unset counts as blocking, so a cell whose updateability data is missing is
      // never reported as updatable.
      var rule = this.IsRuleDerived ?? Updateable?.HasFlag(CellUpdateableStatus.RuleDerived) ?? true;
      var readOnly = (Updateable?.HasFlag(CellUpdateableStatus.ReadOnly) | Updateable?.HasFlag((CellUpdateableStatus)8)) ?? true;
      var consolidated = IsConsolidated ?? true;
      // All four conditions must clear; for example a readable, non-rule leaf cell with Updateable
      // of 0 and IsConsolidated false returns true.
      return !IsError && !consolidated && !readOnly && !rule;
    }
  }
}
