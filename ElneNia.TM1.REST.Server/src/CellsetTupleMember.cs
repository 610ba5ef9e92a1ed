using ElneNia.TM1.REST.Server.RESTUtils;

namespace ElneNia.TM1.REST.Server
{
  /// <summary>
  /// One member of a tuple, holding the server's name, unique name and display information along
  /// with its element.
  /// </summary>
  public class CellsetTupleMember : ITupleMember
  {
    private readonly RESTConnection _connection;

    private CellsetTupleMember()
    {

    }

    /// <summary>
    /// The constructor order differs from the assignment order; callers must pass arguments in the
    /// signature order.
    /// </summary>
    internal CellsetTupleMember(RESTConnection cachedConnection, string name, string uniqueName, int ordinal, MemberType type, int rawDisplayInfo, int rawDisplayInfoAbove, IElement element) : this()
    {
      _connection = cachedConnection;
      this.Ordinal = ordinal;
      this.Name = name;
      this.UniqueName = uniqueName;
      this.RawDisplayInfo = rawDisplayInfo;
      this.RawDisplayInfoAbove = rawDisplayInfoAbove;
      this.Type = type;
      this.Element = element;
    }

    /// <summary>
    /// The tuple ordinal.
    /// </summary>
    public int Ordinal { get; }
    /// <summary>
    /// The tuple member name.
    /// </summary>
    public string Name { get; }
    /// <summary>
    /// The tuple member unique name.
    /// </summary>
    public string UniqueName { get; }
    /// <summary>
    /// The tuple member raw (un-altered) display information.
    /// </summary>
    public int RawDisplayInfo { get; }
    /// <summary>
    /// The tuple member raw (un-altered) "above the line" display information.
    /// </summary>
    public int RawDisplayInfoAbove { get; }
    /// <summary>
    /// The type of element.
    /// </summary>
    public MemberType Type { get; }
    /// <summary>
    /// Generates an element from the member information.
    /// </summary>
    public IElement Element { get; }
  }
}
