/*
 * Carries a job name, its parameters and a notification list, each as a plain string.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.API.LocalAPI;

public class ApiRunJobRequestV5
{
    public string Parameters { get; set; }
    public string JobName { get; set; }
    public string NotificationList { get; set; }
}
