namespace ElneNia.SoltaRo.Framework.Data.Discovery
{
    // The add-in's client only passes these on; no caller reads their members.

    /// <summary>
    /// The OLAP server's configuration, as the app server's discovery route returns it.
    /// </summary>
    public class OLAPServerConfigDto
    {
    }

    /// <summary>
    /// The relational database server's configuration, as the app server's discovery route returns it.
    /// </summary>
    public class RelationalServerConfigDto
    {
    }

    /// <summary>
    /// The app server's configuration, as its discovery route returns it.
    /// </summary>
    public class AppServerConfigDto
    {
    }
}
