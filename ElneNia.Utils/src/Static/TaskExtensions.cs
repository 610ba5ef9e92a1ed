using System;
using System.Threading.Tasks;

namespace ElneNia.Utils.Static
{
    public static class TaskExtensions
    {
        /// <summary>
        /// Allows "fire and forget" usage of a task whilst not triggering
        /// CS4014: "...call is not awaited..." warnings
        ///
        /// Note that this does not capture any task exceptions in any way.
        ///
        /// Useful when needing to ensure that a task can do it's job but
        /// the result doesn't need to be observed.
        /// </summary>
        /// <param name="task"></param>
        public static void Forget(this Task task)
        {
            if (!task.IsCompleted || task.IsFaulted)
            {
                _ = ForgetAwaited(task);
            }
        }
        
        // Allows us to debug/review any exception from the task.
        static async Task ForgetAwaited(Task task)
        {
            try
            {
                await task
                    .ConfigureAwait(false);
            }
            catch
            {
            }
        }
    }
}
