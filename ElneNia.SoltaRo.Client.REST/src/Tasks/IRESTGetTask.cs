/*
 * A marker interface tags a REST task as a GET request without adding members.
 */
namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public interface IRESTGetTask : IRESTTask
    {
    }
}
