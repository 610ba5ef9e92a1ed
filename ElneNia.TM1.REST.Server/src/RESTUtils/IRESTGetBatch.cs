namespace ElneNia.TM1.REST.Server.RESTUtils;

/// <summary>
///     A batch of REST-GET Requests (RESTGetRequestTask) that are all sent via the same HTTP session. Also, this provides a
///     method to execute all tasks within the batch.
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
internal interface IRESTGetBatch
{
    /// <summary>
    /// Tasks are keyed by their Id, so each Id must be unique within the batch.
    /// </summary>
    IRESTGetTask this[string id] { get; }
    void Add(IRESTGetTask newTask);
    void Remove(string id);
    /// <summary>
    /// Every task is returned, including the failed ones, so per-task results or errors can be
    /// read.
    /// </summary>
    Task<IEnumerable<IRESTGetTask>> ExecuteAllTasks();
    /// <summary>
    /// Must be called after a failure before the batch is run again, or tasks that already
    /// succeeded keep their results.
    /// </summary>
    void ResetAllTasks();
}
