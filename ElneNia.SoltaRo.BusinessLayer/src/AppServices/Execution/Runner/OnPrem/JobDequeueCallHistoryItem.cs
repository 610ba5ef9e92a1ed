/*
 * Holds the outcome of one dequeue attempt: when it happened, whether the call succeeded, whether
 * a job came back, and a message.
 */
namespace ElneNia.SoltaRo.BusinessLayer.AppServices.Execution.Runner.OnPrem;

public class JobDequeueCallHistoryItem
{
    public DateTime DateCreated { get; set; }
    
    public bool Success { get; set; }
    
    public bool DequeuedAnItem { get; set; }
    
    public string? Message { get; set; }
}
