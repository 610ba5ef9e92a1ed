namespace ElneNia.TM1.REST.Server.RESTUtils;

/// <summary>
/// REST DELETE task for objects.
/// </summary>
internal class ObjectDeleteTask : RESTDeleteTaskBase
{
   /// <summary>
   /// Settings such as Id and RESTQuery are set after construction.
   /// </summary>
   public ObjectDeleteTask() : base()
   { }
}
