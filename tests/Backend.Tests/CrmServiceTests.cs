/*
 * Drives the CRM integration through the program's dependency container. Some tests resolve the
 * optional services and start them with a licence factory that counts its calls. They then feed in
 * calls and connections and check that each reaches the licence check the expected number of times
 * while the fake CRM records no request. Other tests call the processor chain factory directly.
 * They check that one number gets one chain, that its results update the phone book and both legs
 * of the number, and that phone book priority and WebRTC bridge lines keep the CRM from being
 * queried. Tests that start services stop them in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Autofac;
using CallHistoryReceiver;
using CrmIntegration;
using OptionalServicesLib;
using TCX.Configuration;
using TCXLicenseWrapper;
using Xunit;

namespace Backend.Tests
{
    /// <summary>The two CRM services in the program, up to the licence check, and the lookup chain behind it.</summary>
    public class CrmServiceTests
    {
        /// <summary>
        /// Number of times any started service asked for a licence; it is incremented through
        /// Interlocked because services may call the factory from their own threads while the test
        /// thread reads the count.
        /// </summary>
        int _licenceChecks;

        /// <summary>
        /// Licence factory handed to each service: it counts the call and returns a default
        /// License, and the tests expect no CRM request to follow such a check.
        /// </summary>
        License CountingLicence()
        {
            Interlocked.Increment(ref _licenceChecks);
            return new License();
        }

        /// <summary>
        /// Resolves the registered optional services, starts each one synchronously with the
        /// counting factory, and returns the same instances so the caller can stop them in its
        /// finally block.
        /// </summary>
        List<IOptionalService> StartServices(IContainer container)
        {
            var services = container.Resolve<IEnumerable<IOptionalService>>().ToList();
            services.ForEach(s => s.Start(CountingLicence).Wait());
            return services;
        }

        [Fact]
        public void EndedCallReachesJournalingAndStopsAtTheLicence()
        {
            // Every request gets 200 with an empty body, so any request that got through would be
            // recorded rather than fail.
            using var crm = new FakeCrm(r => new(200, ""));
            using var rx = new RunningReceiver(", " + crm.Parameters(CrmTests.Template), crm: true);
            var services = StartServices(rx.Container);
            try
            {
                // One call frame over the wire leads to one licence check; it happens on the
                // receiver's side, so the count is polled.
                rx.Send(Wire.Frame(Wire.Call("60", "10000", "101", fromType: 1, number: "5551234")));
                Db.WaitUntil(() => _licenceChecks == 1);

                // A missed leg of a queue call offered to several agents is dropped before the check.
                CHReceiver.FireCallEndedEvent(new CallEndedArgs { CallType = CallHistoryReceiver.CallType.Missed, PartyCallerId = "5551234",
                    PartyDNType = global::CallHistory.DNType.ExternalLine, IsQueueOrRingGroupCall = true, IsPartOfMultipleCalls = true });
                // Only this answered inbound leg reaches the check. The count is read without
                // waiting, so the check runs synchronously inside FireCallEndedEvent, and it goes
                // from 1 to 2, not 3.
                CHReceiver.FireCallEndedEvent(new CallEndedArgs { CallType = CallHistoryReceiver.CallType.Incoming, PartyCallerId = "5551234", EstablishedTime = DateTime.UtcNow,
                    PartyDNType = global::CallHistory.DNType.ExternalLine, IsQueueOrRingGroupCall = true, IsPartOfMultipleCalls = true });
                Assert.Equal(2, _licenceChecks);
            }
            finally
            {
                services.ForEach(s => s.Stop().Wait());
            }
            // Read after the services are stopped, so no request can still be pending; an entry
            // here would mean a call got past the licence.
            Assert.Empty(crm.Requests);
        }

        [Fact]
        public void ActiveExternalConnectionStopsAtTheLicence()
        {
            using var crm = new FakeCrm(CrmTests.Contacts);
            var container = crm.Container(CrmTests.Template, more: """, "ExternalLines": [ { "Number": "10000" } ]""");
            var services = StartServices(container);
            var root = PhoneSystem.Root;
            try
            {
                // Adding a connected leg on the external line triggers the licence check
                // synchronously, as the next assertion shows.
                var leg = root.AddConnection("10000", "5551234", true, ConnectionStatus.Connected);
                Assert.Equal(1, _licenceChecks);
                // Gives any background lookup time to write its results before the leg is read;
                // the property stays empty because nothing passed the licence.
                Thread.Sleep(300);
                Assert.Equal("", root.GetByID<ActiveConnection>(leg.ID)["public_company_pb_refs"]);
            }
            finally
            {
                services.ForEach(s => s.Stop().Wait());
            }
            Assert.Empty(crm.Requests);
        }

        [Fact]
        public void LookupChainUpdatesThePhoneBookAndTagsEveryLegOfTheNumber()
        {
            using var crm = new FakeCrm(CrmTests.Contacts);
            // The phone book already holds an entry for the number with an older CRM tag for
            // entity 1|Contact, so the lookup must update that entry rather than add a third.
            var container = crm.Container(CrmTests.Template, more: $$"""
                , "ExternalLines": [ { "Number": "10000" } ],
                  "PhoneBook": [ { "FirstName": "Old", "PhoneNumber": "5551234", "CrmContactData": "{{crm.Url}}/contacts/1", "Tag": "[CRM][20200101000000][1|Contact]" } ]
                """);
            var root = PhoneSystem.Root;
            var chains = container.Resolve<ProcessorChainFactory>();
            var first = root.AddConnection("10000", "5551234", true, ConnectionStatus.Connected);
            var second = root.AddConnection("10000", "5551234", false, ConnectionStatus.Seized);

            // The first leg gets the chain; the second leg of the same number gets null while that
            // chain is outstanding, yet it still receives the results.
            var chain = chains.BuildProcessors(first);
            Assert.Null(chains.BuildProcessors(second));
            chain(false, root.GetTenant().FindContacts("5551234", uint.MaxValue));
            // Results are written asynchronously, so the second leg is polled until its display
            // name appears.
            Db.WaitUntil(() => root.GetByID<ActiveConnection>(second.ID)["public_lookup_displayname_override"] != "");

            // Two entries remain. The matching contact's business number lands in
            // AddressNumberOrData3 and the lead's mobile number in PhoneNumber, and each tag ends
            // with entity id and type. Records without a name or with another number are not
            // stored.
            var entries = root.GetTenant().GetPhoneBookEntries();
            Assert.Equal(new[] { "Ann Lee |5551234 1|Contact", " Dee +1 555 1234| 10|Lead" },
                entries.Select(e => $"{e.FirstName} {e.LastName} {e.PhoneNumber}|{e.AddressNumberOrData3} {e.Tag.Split('[').Last().TrimEnd(']')}"));
            // Each tag's timestamp is rewritten to the current time, replacing the older one.
            Assert.All(entries, e => Assert.StartsWith("[CRM][" + DateTime.UtcNow.Year, e.Tag));
            foreach (var leg in new[] { first, second })
            {
                var stored = root.GetByID<ActiveConnection>(leg.ID);
                Assert.Equal("Ann Lee", stored["public_lookup_displayname_override"]);
                // Both legs carry the first result's name and the IDs of both phone book entries,
                // comma-separated in entry order.
                Assert.Equal(new[] { entries[0].ID, entries[1].ID }, stored["public_company_pb_refs"].Split(',').Select(int.Parse));
            }
        }

        [Fact]
        public void LegsOfOneNumberBuiltTogetherGetOneChain()
        {
            using var crm = new FakeCrm(CrmTests.Contacts);
            var container = crm.Container(CrmTests.Template, more: """, "ExternalLines": [ { "Number": "10000" } ]""");
            var chains = container.Resolve<ProcessorChainFactory>();
            var legs = Enumerable.Range(0, 8).Select(_ => PhoneSystem.Root.AddConnection("10000", "5551234", true, ConnectionStatus.Connected)).ToArray();
            using var start = new Barrier(legs.Length);
            // The barrier releases all eight builders at once to force the race; LongRunning gives
            // each its own thread so the barrier never waits on tasks the pool has not started.
            var built = legs.Select(leg => Task.Factory.StartNew(() => { start.SignalAndWait(); return chains.BuildProcessors(leg); }, TaskCreationOptions.LongRunning)).ToArray();
            // Exactly one builder gets a chain; the other seven get null.
            Assert.Single(built, t => t.Result != null);
        }

        [Fact]
        public void PhoneBookPriorityLeavesKnownNumbersToThePhoneBook()
        {
            using var crm = new FakeCrm(CrmTests.Contacts);
            // NotQueryIfInPhonebookFound together with a phone book entry for the number means the
            // CRM must not be queried.
            var container = crm.Container(CrmTests.Template, """, "CRM_PHONEBOOK_PRIORITY": "NotQueryIfInPhonebookFound" """, """
                , "ExternalLines": [ { "Number": "10000" } ], "PhoneBook": [ { "FirstName": "Ann", "PhoneNumber": "5551234" } ]
                """);
            var root = PhoneSystem.Root;
            var chains = container.Resolve<ProcessorChainFactory>();

            chains.BuildProcessors(root.AddConnection("10000", "5551234", true, ConnectionStatus.Connected))(false, root.GetTenant().FindContacts("5551234", uint.MaxValue));
            // A later leg starts its own lookup once the first one has finished.
            Db.WaitUntil(() => chains.BuildProcessors(root.AddConnection("10000", "5551234", true, ConnectionStatus.Connected)) != null);
            Assert.Empty(crm.Requests);
        }

        [Fact]
        public void WebRtcBridgeLineIsNeverLookedUp()
        {
            using var crm = new FakeCrm(CrmTests.Contacts);
            // The first line is a WebRTC bridge from the start; the second becomes one at runtime.
            var container = crm.Container(CrmTests.Template, more: """
                , "ExternalLines": [ { "Number": "5551234", "Properties": { "WEBRTC_ACTIVE_BRIDGE": "1" } }, { "Number": "5559999" } ]
                """);
            var services = StartServices(container);
            var processor = container.Resolve<ICrmProcessorFactory>().Default.Processor;
            try
            {
                Assert.Empty(processor.GetContactInfo("5551234", CancellationToken.None).Result);
                // The property set at runtime takes effect on the next lookup without restarting
                // the services.
                PhoneSystem.Root.SetDNProperty("5559999", "WEBRTC_ACTIVE_BRIDGE", "1");
                Assert.Empty(processor.GetContactInfo("5559999", CancellationToken.None).Result);
                Assert.Empty(crm.Requests);
            }
            finally
            {
                services.ForEach(s => s.Stop().Wait());
                // Clears the extension number on the process-wide WebRTC endpoint instance so it
                // does not carry into other tests.
                WebRTCEndpointExtension.Instance.ExtensionNumber = null;
            }
        }
    }
}
