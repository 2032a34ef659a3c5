/*
 * Builds, per call connection, the function chain that looks up the external number, and ensures
 * that a number is processed by only one chain at a time. _processingNumbers maps a number in
 * progress to the connections waiting for its result, and a second leg with the same number only
 * joins that set. BuildProcessors puts the CRM step from the queue in front of a final step that
 * removes the number again, so the entry lives until the queued lookup calls its continuation.
 * CreateSimpleProcessor builds an alternative step that runs a lookup function on the thread pool
 * and attaches its first hit.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GenericUtilsNet;
using LoggerNet;
using TCX.Configuration;

namespace CrmIntegration
{
    class ProcessorChainFactory
    {
        /// <summary>
        /// Guarded by locking the dictionary itself; the inner dictionaries are keyed by connection
        /// hash code.
        /// </summary>
        readonly Dictionary<string, ConcurrentDictionary<int, ActiveConnection>> _processingNumbers = new Dictionary<string, ConcurrentDictionary<int, ActiveConnection>>();
        readonly CrmProcessorQueue _queue;

        public ProcessorChainFactory(CrmProcessorQueue queue)
        {
            _queue = queue;
        }

        public static string GetNumberFromConnection(ActiveConnection connection)
        {
            // The external party string is the key both for lookups and for the in-progress map.
            return connection.ExternalParty;
        }

        static DN GetDNFromConnection(ActiveConnection connection)
        {
            return connection.InternalParty;
        }

        public Task Complete()
        {
            return _queue.Stop();
        }

        static NumberProcessorFunc CreateSimpleProcessor(string name,
            Func<string, IEnumerable<PhoneBookEntry>> lookupFunc,
            ProcessingTask processingTask,
            NumberProcessorFunc next)
        {
            // Reads lookup_displayname of the first connection; when it already has a value, the
            // step is skipped and next is returned as it is.
            if (!string.IsNullOrEmpty(processingTask.Connections.First()["lookup_displayname"]))
            {
                return next;
            }

            NumberProcessorFunc processor = (processed, localMatches) =>
            {
                // The work runs on the thread pool so the caller returns at once; next is invoked
                // from that thread.
                Task.Run(() =>
                {
                    try
                    {
                        Log.Info(name + ": Synchronize(...) called. processed={0}", processed);
                        if (processed)
                        {
                            return;
                        }

                        // Any existing local match, CRM-created or not, stops the lookup.
                        if (localMatches.Any())
                        {
                            Log.Info(name + ": Number already exists in phonebook: " + processingTask.Number);
                            return;
                        }

                        Log.Info(name + ": Looking for number: " + processingTask.Number);
                        var found = lookupFunc.Invoke(processingTask.Number);
                        if (found != null && found.Any())
                        {
                            processed = true;
                            // found is passed on so FindAndAttachFirst does not search the tenant
                            // again.
                            processingTask.FindAndAttachFirst(found);
                        }
                        else
                        {
                            Log.Info(name + ": No result found for number: " + processingTask.Number);
                        }
                    }
                    catch (Exception err)
                    {
                        Log.Exception(err);
                    }
                    finally
                    {
                        // Called once on every path, with processed true only after a successful
                        // lookup.
                        next.Invoke(processed, localMatches);
                    }
                });
            };

            return processor;
        }

        /// <summary>
        /// Returns the chain to run for this connection, or null when nothing needs to run. That
        /// happens when the number is already in progress, in which case this leg joins that set,
        /// or when no CRM processor is configured.
        /// </summary>
        public NumberProcessorFunc BuildProcessors(ActiveConnection connection)
        {
            var number = GetNumberFromConnection(connection);
            ConcurrentDictionary<int, ActiveConnection> connections;
            lock (_processingNumbers)
            {
                if (_processingNumbers.TryGetValue(number, out connections))
                {
                    // thus we guarantee that all connections caused by a call will be updated with same data
                    Log.Debug($"Already processing. Number={number}, connection={connection.GetHashCode()}, state={connection.Status}");
                    Log.Info("CRM: processing of {0} is in progress already", number);
                    // Keyed by hash code, so the same connection registering again overwrites its
                    // slot instead of adding a duplicate.
                    connections[connection.GetHashCode()] = connection;
                    return null; // exit
                }

                Log.Debug($"Not processed. Number={number}, connection={connection.GetHashCode()}, state={connection.Status}");
                connections = new ConcurrentDictionary<int, ActiveConnection>();
                connections[connection.GetHashCode()] = connection;
            }

            // Last step of the chain; removing the number lets a later call with the same number
            // start a fresh lookup.
            NumberProcessorFunc removeFromProcessing = (processed, localMatches) =>
            {
                lock (_processingNumbers)
                {
                    _processingNumbers.Remove(number);
                }

                Log.Debug("Removed from processing. Number=" + number);
                Log.Info("CRM: processing of {0} has been finished", number);
                return;
            };

            var task = new ProcessingTask(number, connection.IsInbound ? InteractionTypes.InboundCall : InteractionTypes.OutboundCall, connections);
            NumberProcessorFunc final = _queue.Create(task, GetDNFromConnection(connection), removeFromProcessing);
            // A reference comparison: Create returns removeFromProcessing itself when no CRM
            // processor exists, and then the number is never registered.
            if (final != removeFromProcessing)
            {
                Log.Debug($"Add to processing. Number={number}, connection={connection.GetHashCode()}, state={connection.Status}");
                lock (_processingNumbers)
                {
                    // Another leg with the same number may have been registered since the check
                    // above; this leg then joins it, as above.
                    if (!_processingNumbers.TryAdd(number, connections))
                    {
                        _processingNumbers[number][connection.GetHashCode()] = connection;
                        return null;
                    }
                }
                return final;
            }
            return null;
        }
    }
}
