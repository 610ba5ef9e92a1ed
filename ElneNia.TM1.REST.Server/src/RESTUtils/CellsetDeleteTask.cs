namespace ElneNia.TM1.REST.Server.RESTUtils;

/// <summary>
/// REST DELETE /Cellsets task.
/// </summary>
internal class CellsetDeleteTask : RESTDeleteTaskBase
{
   /// <summary>
   /// Constructor.
   /// </summary>
   public CellsetDeleteTask() : base()
   { }
}
