namespace ElneNia.SoltaRo.BusinessLayer.AppServices.EventHub;

/// <summary>
/// Message types of the customer event service that the web app's job queue consumer reacts to
/// (the event services issue them as these strings).
/// </summary>
public static class EventTypeConstants
{
    public const string PENDING = "PENDING";
    public const string COMPLETE = "COMPLETE";
    public const string CANCEL = "CANCEL";
}
