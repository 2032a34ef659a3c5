using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CrmIntegration
{
    static class Util
    {
        /// <summary>
        /// Runs every job with at most max of them at a time (2 when max is 0 or less), waits for all, then
        /// throws the first failure.
        /// </summary>
        public static async Task RunWithMaxDegreeOfConcurrency(int max, IEnumerable<Func<Task>> jobs)
        {
            using var throttle = new SemaphoreSlim(max > 0 ? max : 2);
            var running = new List<Task>();
            foreach (var job in jobs)
            {
                await throttle.WaitAsync();
                running.Add(Run(job));
            }
            await Task.WhenAll(running);

            async Task Run(Func<Task> job)
            {
                try
                {
                    await job();
                }
                finally
                {
                    throttle.Release();
                }
            }
        }
    }

    /// <summary>
    /// The number of the external line that is the active WebRTC bridge; it is never looked up in the CRM.
    /// </summary>
    class WebRTCEndpointExtension
    {
        public static WebRTCEndpointExtension Instance { get; } = new WebRTCEndpointExtension();

        public string ExtensionNumber { get; set; }
    }
}
