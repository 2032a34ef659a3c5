/*
 * Describes one number being looked up: the number, the call direction and the set of call
 * connections that should receive the result. The connection dictionary is shared with the code
 * that builds the task, so legs added later are included when Connections is read.
 * FindAndAttachFirst attaches a phonebook reference to all of them.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using LoggerNet;
using TCX.Configuration;

namespace CrmIntegration
{
    class ProcessingTask
    {
        readonly ConcurrentDictionary<int, ActiveConnection> _connections;
        public string Number { get; }
        public InteractionTypes InteractionType { get; }
        public IEnumerable<ActiveConnection> Connections
        {
            get
            {
                // Returns a snapshot array, so iteration is unaffected by connections added
                // meanwhile.
                return _connections.Values.ToArray();
            }
        }

        public ProcessingTask(string num, InteractionTypes interactionType, ConcurrentDictionary<int, ActiveConnection> connections)
        {
            _connections = connections;
            Number = num;
            InteractionType = interactionType;
        }

        public void FindAndAttachFirst(IEnumerable<PhoneBookEntry> found)
        {
            Log.Debug(nameof(FindAndAttachFirst) + "()");
            // A null argument triggers a tenant contact search for the number; an empty but
            // non-null sequence does not, and then nothing is attached.
            var first = (found ?? PhoneSystem.Root.GetTenant().FindContacts(Number, uint.MaxValue)).FirstOrDefault();
            if (first != null)
            {
                // The entry is referenced by its hash code string, the same form DoSynchronize
                // uses for its list.
                var toAttach = first.GetHashCode().ToString();
                Log.Info("CRM: New lookup data '{0}' will be attached to all connections related to number {1}",
                    toAttach, Number);

                var commands = new Dictionary<string, string>
                {
                    { "public_company_pb_refs", toAttach },
                };
                foreach (var conn in Connections)
                {
                    try
                    {
                        PhoneSystem.Root.AttachConnectionData(conn, commands);
                        Log.Debug($"toAttach={toAttach}. Number={this.Number}, connection={conn.GetHashCode()}, state={conn.Status}");
                    }
                    catch (System.Exception e)
                    {
                        Log.Info("PhoneSystem.Root.AttachConnectionData({0}, {1}) throws exception: {2}",
                            conn.CallConnectionID, toAttach, e.ToString());
                    }
                }
            }
        }
    }
}
