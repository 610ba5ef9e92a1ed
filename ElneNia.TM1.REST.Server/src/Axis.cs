using System.Collections.Generic;
using ElneNia.TM1.REST.Server.RESTUtils;

namespace ElneNia.TM1.REST.Server
{
  public class Axis
  {
    private readonly RESTConnection _connection;

    private Axis()
    {

    }

    /// <summary>
    /// TupleCount is taken from the supplied list when it is built, so a null list gives 0, and
    /// later changes to Tuples do not update it.
    /// </summary>
    internal Axis(RESTConnection cachedConnection, int ordinal, int cardinality, List<string> hierarchyNames, List<CellsetTuple> tuples) : this()
    {
      _connection = cachedConnection;
      this.Ordinal = ordinal;
      this.Cardinality = cardinality;
      this.HierarchyNames = hierarchyNames;
      // Cardinality and TupleCount are set separately, so they need not agree.
      this.TupleCount = tuples?.Count ?? 0;
      this.Tuples = tuples;
    }

    /// <summary>
    /// The axis ordinal.
    /// </summary>
    public int Ordinal { get; }
    /// <summary>
    /// The axis cardinality.
    /// </summary>
    public int Cardinality { get; set; }
    /// <summary>
    /// The axis hierarchy names.
    /// </summary>
    public List<string> HierarchyNames { get; set; }
    /// <summary>
    /// The axis tuple count.
    /// </summary>
    public int TupleCount { get; set; }
    /// <summary>
    /// The axis tuples. This is only populated after a call to a Tuples Get (single or page)
    /// or by using the <see cref="Cellsets.AddCellset(string, bool, CellRequestOptions)"/> method. When creating a cellset through the
    /// REST API only, this value will be null.
    /// </summary>
    public List<CellsetTuple> Tuples { get; set; }
  }
}
