/*
 * Holds one position of a cellset axis: its ordinal and the list of members that form it. Only
 * internal code can create instances, because the parameterless constructor is private.
 */
using System.Collections.Generic;
using ElneNia.TM1.REST.Server.RESTUtils;

namespace ElneNia.TM1.REST.Server
{
  public class CellsetTuple
  {
    private readonly RESTConnection _connection;

    private CellsetTuple()
    {

    }

    internal CellsetTuple(RESTConnection cachedConnection, int ordinal, List<CellsetTupleMember> tupleMembers) : this()
    {
      _connection = cachedConnection;
      this.Ordinal = ordinal;
      this.Members = tupleMembers;
    }

    /// <summary>
    /// The tuple ordinal.
    /// </summary>
    public int Ordinal { get; }
    /// <summary>
    /// The tuple members.
    /// </summary>
    public List<CellsetTupleMember> Members { get; set; }
  }
}
