namespace ElneNia.TM1.REST.Server.Applications;

/// <summary>
///     The type of an item in the application tree.
/// </summary>
public enum ApplicationItemTypeEnum
{
    /// <summary>
    /// The values give the kind of node in the application tree.
    /// </summary>
    Folder = 0,
    DocumentReference = 1,
    Document = 2
}
