/*
 * Watches phone system configuration notifications and starts a CRM lookup for calls on external
 * lines. Start reads the minimum match length, finds the WebRTC bridge line and subscribes one
 * handler to inserts and updates and another to deletions. Root_Updated sends each changed object
 * by type to the connection, parameter or external line handler. A connection that passes the
 * licence, line, status and length checks is recorded by ID in a concurrent set, so the processor
 * chain runs for it only once until its deletion removes the ID. Stop awaits the chain factory
 * before detaching the handlers.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using GenericUtilsNet;
using LoggerNet;
using OptionalServicesLib;
using TCX.Configuration;
using TCXLicenseWrapper;

namespace CrmIntegration
{
    internal class NumberProcessorService : IOptionalService
    {
        Func<License> _license;
        int _phoneBookMinMatch;
        private readonly ProcessorChainFactory _processorChainFactory;
        /// <summary>
        /// Used as a concurrent set of connection IDs already handed to the processor chain; the
        /// value is always 0 and only the keys matter.
        /// </summary>
        private readonly ConcurrentDictionary<int, byte> _processedConnections = new ConcurrentDictionary<int, byte>();

        public NumberProcessorService(ProcessorChainFactory processorChainFactory)
        {
            this._processorChainFactory = processorChainFactory;
        }

        public override string ToString()
        {
            return "Number Processor service";
        }

        public Task Start(Func<License> license)
        {
            _license = license;
            // A missing or non-numeric parameter leaves 0, which turns lookups off in
            // ProcessActiveConnections.
            int.TryParse(PhoneSystem.Root.GetParameterValue("PHONEBOOK_MIN_MATCH"), out _phoneBookMinMatch);
            InitializeWebRTCExtension();
            // Inserted and Updated share one handler, so a new connection is handled like a
            // changed one.
            PhoneSystem.Root.Inserted += Root_Updated;
            PhoneSystem.Root.Updated += Root_Updated;
            PhoneSystem.Root.Deleted += Root_Deleted;
            return Task.CompletedTask;
        }

        public async Task Stop()
        {
            await _processorChainFactory.Complete();
            PhoneSystem.Root.Deleted -= Root_Deleted;
            PhoneSystem.Root.Inserted -= Root_Updated;
            PhoneSystem.Root.Updated -= Root_Updated;
        }

        private void InitializeWebRTCExtension()
        {
            // Only the first line with the bridge flag set to "1" is used; the break ends the
            // scan.
            foreach (ExternalLine externalLine in PhoneSystem.Root.GetExternalLines())
            {
                if(externalLine.GetPropertyValue("WEBRTC_ACTIVE_BRIDGE") == "1")
                {
                    WebRTCEndpointExtension.Instance.ExtensionNumber = externalLine.Number;
                    Log.Debug("WebRTC Endpoint Extension Number set to: '" + externalLine.Number + "'.");
                    break;
                }
            }
        }

        private void Root_Deleted(object sender, NotificationEventArgs e)
        {
            if (e.ConfObject is ActiveConnection)
                _processedConnections.TryRemove(((ActiveConnection)e.ConfObject).ID, out var _);
        }

        private void ProcessActiveConnections(ActiveConnection connection)
        {
            // lookup must be enabled and the company directory licensed
            if (_phoneBookMinMatch == 0 || !_license().IsCompanyDirectoryLicensed())
                return;

            // CRM-1051
            if (!(connection.DN is ExternalLine))
                return;

            // CRM-874
            // skip early connections
            if (connection.Status != ConnectionStatus.Connected && connection.Status != ConnectionStatus.Seized)
                return;

            // skip the same phone number queried - with the same connection status
            var num = ProcessorChainFactory.GetNumberFromConnection(connection);
            // Example: with PHONEBOOK_MIN_MATCH 7, caller ID "12345" has length 5, so it is logged
            // and skipped.
            if (num.Length < _phoneBookMinMatch)
            {
                Log.Warn(string.Format("CRM: Length of incoming CallerId '{0}' is less than {1} (PHONEBOOK_MIN_MATCH) - lookup in CRM/LDAP/SQL is skipped", num, _phoneBookMinMatch));
                return;
            }

            // The ID is recorded only after every filter has passed, so a connection skipped while
            // not yet Connected or Seized is tried again on a later update. TryAdd fails for an ID
            // already present, which stops repeated updates from running the chain again.
            if (!_processedConnections.TryAdd(connection.ID, 0))
                return;

            var invocation = _processorChainFactory.BuildProcessors(connection);

            // When BuildProcessors returns null nothing runs, yet the ID stays recorded.
            if (invocation != null)
            {
                string localMatches = connection["public_company_pb_refs"];
                Log.Info(@"CRM ProcessActiveConnections(). Attached entries to connection: {0}", localMatches);
                // The attribute holds comma-separated phone book entry IDs: "12,,40" gives IDs 12
                // and 40, and IDs with no entry are dropped. The query is lazy and runs when the
                // invocation enumerates it.
                var phones = localMatches.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(x => PhoneSystem.Root.GetByID<PhoneBookEntry>(int.Parse(x))).Where(x => x != null);
                Log.Debug(string.Format(@"CRM: LocalMatches={0}. Number={1}, connection={2}, state={3}", localMatches, num, connection.GetHashCode(), connection.Status));
                invocation(false, phones);
            }
        }

        private void ProcessParameterChange(Parameter pr)
        {
            // A non-numeric new value sets the field to 0 and turns lookups off.
            if (pr.Name == "PHONEBOOK_MIN_MATCH")
                int.TryParse(pr.Value, out _phoneBookMinMatch);
        }

        private void ProcessExternalLineChange(ExternalLine externalLine)
        {
            // Unlike the scan at start-up, any updated line with the flag takes over the number,
            // so the last one updated wins.
            if (externalLine.GetPropertyValue("WEBRTC_ACTIVE_BRIDGE") == "1" && WebRTCEndpointExtension.Instance.ExtensionNumber != externalLine.Number)
            {
                WebRTCEndpointExtension.Instance.ExtensionNumber = externalLine.Number;
                Log.Debug("WebRTC Endpoint Extension Number set to: '" + externalLine.Number + "'.");
            }
        }

        void Root_Updated(object sender, NotificationEventArgs e)
        {
            try
            {
                if (e.ConfObject is ActiveConnection)
                    ProcessActiveConnections(e.ConfObject as ActiveConnection);
                else if (e.ConfObject is Parameter)
                    ProcessParameterChange(e.ConfObject as Parameter);
                else if (e.ConfObject is ExternalLine)
                    ProcessExternalLineChange(e.ConfObject as ExternalLine);
            }
            catch (Exception ex)
            {
                // Exceptions from every branch, including parsing entry IDs, end here and are
                // logged, not rethrown.
                Log.Error("CRM: NumberProcessorService error handling Root_Updated - " + ex.ToString());
            }
        }
    }
}
