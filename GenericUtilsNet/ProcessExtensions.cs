/*
 * Gives a Process an awaitable task that completes when the process exits, or is cancelled when
 * the given token fires.
 */
using System.Diagnostics;
using System.Threading.Tasks;

namespace GenericUtilsNet
{
    public static class ProcessExtensions
    {
		public static Task WaitForExitAsync(this Process process, System.Threading.CancellationToken cancellationToken = default)
        {
            // Every completion uses a Try method, so the first of exit, cancellation or setup
            // failure wins and the rest are ignored.
            var tcs = new TaskCompletionSource<object>();
            try
            {
                process.EnableRaisingEvents = true;
                process.Exited += (sender,args) => tcs.TrySetResult(null);
                // Checked after subscribing, so a process that has already exited still completes
                // the task even if Exited will not fire.
                if (process.HasExited)
                {
                    tcs.TrySetResult(null);
                }
                else if(cancellationToken != default)
                {
                    // A default token is skipped because it can never be cancelled.
                    // The registration is released once the wait ends either way.
                    var registration = cancellationToken.Register(() => tcs.TrySetCanceled());
                    tcs.Task.ContinueWith(_ => registration.Dispose(), TaskScheduler.Default);
                }
            }
            catch
            {
                // Any exception during setup completes the task as if the process had exited, so
                // the caller never sees that error.
                tcs.TrySetResult(null);
            }

            return tcs.Task;
        }
    }
}
