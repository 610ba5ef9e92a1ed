/*
 * A marker interface tags a REST task as a DELETE request without adding members.
 */
namespace ElneNia.SoltaRo.Client.REST.Tasks
{
    public interface IRESTDeleteTask : IRESTTask
    {
    }
}
