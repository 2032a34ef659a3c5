using System.Threading;
using System.Threading.Tasks;

namespace GenericUtilsNet
{
    public static class TaskCancellationExtensions
    {
        /// <summary>
        /// Waits for the task, or throws OperationCanceledException when the token fires first.
        /// </summary>
        public static Task<T> WithCancellation<T>(this Task<T> task, CancellationToken token)
        {
            return task.WaitAsync(token);
        }

        public static Task WithCancellation(this Task task, CancellationToken token)
        {
            return task.WaitAsync(token);
        }
    }
}
