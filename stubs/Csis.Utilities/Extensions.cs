// Replacement for the maker's Csis.Utilities library, which can't be had: task error handling as
// the service calls it.
using System;
using System.Threading.Tasks;
using log4net;

namespace Csis.Utilities
{
    public static class ErrorHandlingStrategies
    {
        /// <summary>
        /// Logged with the exception when a call to a remote client fails.
        /// </summary>
        public const string RemotingException = "A call to a remote client failed";
    }

    public static class Extensions
    {
        /// <summary>
        /// Once the task has ended, passes its end to the status logger and each of its exceptions
        /// to onError, so a failure is neither lost nor rethrown.
        /// </summary>
        public static Task WithExceptionHandling(this Task task, Action<Exception> onError, Action<Task> statusLogger)
        {
            return task.ContinueWith(t =>
            {
                statusLogger(t);
                if (t.Exception != null)
                {
                    foreach (var ex in t.Exception.Flatten().InnerExceptions)
                    {
                        onError(ex);
                    }
                }
            });
        }

        /// <summary>
        /// Logs how a task ended.
        /// </summary>
        public static Action<Task> DefaultStatusLogger(ILog log)
        {
            return t => log.Debug("Task " + t.Id + " ended: " + t.Status);
        }
    }
}
