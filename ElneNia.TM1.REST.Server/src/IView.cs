namespace ElneNia.TM1.REST.Server;

/// <summary>
///     A view of a cube with its axes.
/// </summary>
public interface IView
{
    /// <summary>
    /// Rows, Columns and Titles each hold an ordered list of dimension selections.
    /// </summary>
    string Name { get; set; }
    bool IsPrivate { get; set; }
    IViewAxis Rows { get; set; }
    IViewAxis Columns { get; set; }
    IViewAxis Titles { get; set; }
}

/// <summary>
///     An axis of a view.
/// </summary>
public interface IViewAxis
{
    /// <summary>
    /// The order of components sets the order of dimensions nested on the axis.
    /// </summary>
    List<IViewAxisComponent> AxisComponents { get; set; }
}

/// <summary>
///     A dimension selection on an axis of a view.
/// </summary>
public interface IViewAxisComponent
{
    /// <summary>
    /// A component names a subset or carries an expression that picks the members.
    /// </summary>
    string DimensionName { get; set; }
    string SubsetName { get; set; }
    string Expression { get; set; }
}
