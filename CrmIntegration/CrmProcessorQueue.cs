/*
 * Runs CRM lookups through one bounded buffer and a single consumer loop. Create wraps each lookup
 * as a deferred function and posts it. ProcessNumbers, started in the constructor, drains
 * everything queued at once and runs the batch with a capped number of lookups in flight. Stop
 * completes the buffer and waits for the loop.
 */
using System;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using LoggerNet;

namespace CrmIntegration
{
    class CrmProcessorQueue
    {
        /// <summary>
        /// Posts beyond 256 pending items are rejected rather than waited on.
        /// </summary>
        const int CrmProcessorQueueCapacity = 256;
        readonly ICrmProcessorFactory _crmProcessorFactory;

        readonly BufferBlock<Func<Task>> _source;
        readonly Task _processNumbersTask;

        public CrmProcessorQueue(ICrmProcessorFactory crmProcessorFactory)
        {
            _crmProcessorFactory = crmProcessorFactory;

            _source = new BufferBlock<Func<Task>>(new DataflowBlockOptions
            {
                BoundedCapacity = CrmProcessorQueueCapacity,
            });
            _processNumbersTask = ProcessNumbers();
        }

        async Task ProcessNumbers()
        {
            while (await _source.OutputAvailableAsync())
            {
                // Takes every queued item in one go; the next batch waits until this whole batch
                // has finished.
                if (_source.TryReceiveAll(out var items))
                {
                    // Read again for each batch; 2 is used when any link in the chain is null.
                    var maxConcurrency = _crmProcessorFactory.Default?.Template?.ConnectionOptions?.MaxCouncurrentRequests ?? 2;
                    Log.Info("CRM: maxConcurrency={0}", maxConcurrency);
                    await Util.RunWithMaxDegreeOfConcurrency(maxConcurrency, items);
                }
            }
        }

        internal async Task Stop()
        {
            _source.Complete();
            await _source.Completion;
            // The loop is awaited too, so a batch that has already started has finished when Stop
            // returns.
            await _processNumbersTask;
        }

        internal NumberProcessorFunc Create(ProcessingTask processingTask, TCX.Configuration.DN dn, NumberProcessorFunc next)
        {
            // The wrapper is read once and captured by the returned function.
            var processorWrapper = _crmProcessorFactory.Default;
            if (processorWrapper?.Processor != null)
            {
                return (processed, localMatches) =>
                {
                    Log.Info("CRM: Synchronize(...) called");
                    var processor = new CrmNumberProcessor(processorWrapper, processingTask);
                    // Post returns false when the buffer is full or completed; the item is then
                    // dropped and next is not called for it.
                    if (!_source.Post(() => processor.DoSynchronize(processed, localMatches, next)))
                    {
                        Log.Trace("Discarded number processing due to queue capacity or service stop");
                    }
                };

            }
            else
            {
                // Returning next itself lets callers detect by reference that no CRM step was
                // added.
                return next;
            }
        }
    }
}
