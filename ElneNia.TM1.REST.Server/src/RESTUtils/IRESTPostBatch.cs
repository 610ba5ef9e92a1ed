namespace ElneNia.TM1.REST.Server.RESTUtils;

/// <summary>
///     A batch of REST-POST Requests (RESTPostRequestTask) that are all sent via the same HTTP session. Also, this provides
///     a method to execute all tasks within the batch.
///     Implementors must ensure that all tasks succeeded or failed together and that only when ALL tasks are successful,
///     does the batch execution return in success.
///     Otherwise, the IRESTTask.ExecuteTask should throw an exception, and allow results or error results to be retrieved
///     for the individuals tasks in the response.
///     Tasks that executed (IRESTTask.ResponseIsComplete) successfully, but after one task has failed anything that returns
///     true via ResponseIsComplete, should be reset in the ResetAllTasks method.
///     Until the ResetAllTasks method is called, all tasks that were successful will re-execute ONLY THE CONNECTION to make
///     the call.
///     Once any of the N tasks has a negative response, all N tasks will receive an IResponseParsableComplete = true and
///     should be ready for the ResetAllTask method to be called to clear all N tasks.
///     Here, we call it a batch execution model.
/// </summary>
internal interface IRESTPostBatch
{
    /// <summary>
    /// Tasks are keyed by their Id, so each Id must be unique within the batch.
    /// </summary>
    IRESTPostTask this[string id] { get; }
    void Add(IRESTPostTask newTask);
    void Remove(string id);
    /// <summary>
    /// Succeeds only if every task succeeds, and otherwise throws; results and errors stay readable
    /// for each task.
    /// </summary>
    Task<IEnumerable<IRESTPostTask>> ExecuteAllTasks();
    /// <summary>
    /// Clears every task, including those that succeeded, before the batch is run again.
    /// </summary>
    void ResetAllTasks();
}
