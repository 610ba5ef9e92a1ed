namespace ElneNia.TM1.REST.Server
{
  /// <summary>
  /// Outcome of a chore run; ErrorMessage carries the reason when Succeeded is false.
  /// </summary>
  public class ChoreExecuteResponse
  {
    private ChoreExecuteResponse()
    {

    }

    /// <summary>
    /// Only built inside this library, for example for the local refusals in Chore.Execute.
    /// </summary>
    internal ChoreExecuteResponse(bool success, string errorMessage) : this()
    {
      this.Succeeded = success;
      this.ErrorMessage = errorMessage;
    }

    /// <summary>
    /// True if chore execution finished successfully, otherwise False.
    /// </summary>
    public bool Succeeded { get; }
    /// <summary>
    /// The error message if an error occurred during chore execution.
    /// </summary>
    public string ErrorMessage { get; }
  }
}
