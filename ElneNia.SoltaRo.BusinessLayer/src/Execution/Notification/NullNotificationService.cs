/*
 * Both Send overloads accept any input, including null, and return without doing anything.
 */
namespace ElneNia.SoltaRo.BusinessLayer.Execution.Notification;

public class NullNotificationService : INotificationService
{
    public void Send(string toList, string msgBody, string subjectLine)
    {
    }

    public void Send(List<string> toList, string msgBody, string subjectLine)
    {
    }
}
