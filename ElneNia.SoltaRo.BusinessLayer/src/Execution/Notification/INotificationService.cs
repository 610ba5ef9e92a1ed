using System.Collections.Generic;

namespace ElneNia.SoltaRo.BusinessLayer.Execution.Notification;

/// <summary>
/// Defines the contract for sending notifications via email.
/// </summary>
public interface INotificationService
{
    /// <summary>
    /// Sends a notification to a specified email address.
    /// </summary>
    /// <param name="toList">A single email address to send the notification to.</param>
    /// <param name="msgBody">Message body</param> 
    /// <param name="subjectLine">Message subject line</param> 
    void Send(string toList, string msgBody, string subjectLine);

    /// <summary>
    /// Sends a notification to a list of email addresses.
    /// </summary>
    /// <param name="toList">A list of email addresses to send the notification to.</param>
    /// <param name="msgBody">Message body</param> 
    /// <param name="subjectLine">Message subject line</param> 
    void Send(List<string> toList, string msgBody, string subjectLine);
}
