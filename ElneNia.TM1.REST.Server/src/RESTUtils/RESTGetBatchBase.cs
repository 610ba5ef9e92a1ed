/*
 * Holds a list of GET tasks that share one connection and cancellation token, and runs them
 * together. ExecuteAllTasks starts every task at once. After its own request finishes, each task
 * has its response parsed and is then handed back, and the results keep the order in which the
 * tasks were added. ResetAllTasks returns the tasks to a state where they can run again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace ElneNia.TM1.REST.Server.RESTUtils
{
    internal abstract class RESTGetBatchBase : IRESTGetBatch
    {
        private readonly RESTConnection _connection;
        private readonly CancellationToken _cancelToken;

        private readonly List<IRESTGetTask> _internalTaskList;

        protected RESTGetBatchBase()
        {
            _internalTaskList = new List<IRESTGetTask>();
        }

        protected internal RESTGetBatchBase(RESTConnection connection, CancellationToken cancelToken) : this()
        {
            _connection = connection;
            _cancelToken = cancelToken;
        }

        public IRESTGetTask this[string id] {
            get {
                // Returns the first task with a matching id, or null when none matches.
                return _internalTaskList?.Find(result => result.Id == id);
            }
        }

        public void Add(IRESTGetTask newTask)
        {
            // Ids are not checked, so duplicates can be added; the indexer then finds only the
            // first, and Remove drops them all.
            _internalTaskList.Add(newTask);
        }

        public void Remove(string id)
        {
            _internalTaskList?.RemoveAll(result => result.Id == id);
        }

        public virtual async Task<IEnumerable<IRESTGetTask>> ExecuteAllTasks()
        {
            var tasks = new List<Task<IRESTGetTask>>(_internalTaskList?.Count ?? 0);
            if (_internalTaskList != null)
            {
                tasks.AddRange(_internalTaskList.Select(GetRequestTask));
            }
            // WhenAll keeps the input order, and an empty batch completes at once with an empty
            // result.
            return await Task.WhenAll(tasks).ConfigureAwait(false);
        }

        public void ResetAllTasks()
        {
            foreach (var post in _internalTaskList) {
                post.Reset();
                RESTTools.ClearTaskResponseParsedCache(post);
            }
        }

        private async Task<IRESTGetTask> GetRequestTask(IRESTGetTask task)
        {
            // Parsing waits only for this request, so a slow task does not hold back parsing of
            // the others.
            await task.ExecuteTask(_connection, _cancelToken).ConfigureAwait(false);
            RESTTools.ParseTaskResponse(task);
            return task;
        }
    }
}
