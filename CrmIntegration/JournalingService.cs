/*
 * Reports finished calls to the default CRM processor. Start attaches a call-ended handler that
 * filters events and posts those with an external party to a bounded BufferBlock, then starts
 * ProcessCalls. ProcessCalls takes all buffered events as one batch and, for each call, looks up a
 * CRM phonebook contact and the owning extension before sending a ReportCall request; several
 * requests of a batch run at once. Stop detaches the handler and completes the block. Start has to
 * run before Stop, since both use the block it creates.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Threading.Tasks.Dataflow;
using GenericUtilsNet;
using LoggerNet;
using CallHistoryReceiver;
using OptionalServicesLib;
using TCX.Configuration;
using TCXLicenseWrapper;

namespace CrmIntegration
{
    internal class JournalingService : IOptionalService
    {
        /// <summary>
        /// When this many events are waiting, Post refuses new ones and the handler drops them with
        /// a warning.
        /// </summary>
        const int JournalingServiceQueueCapacity = 256;
        readonly Tenant _tenant;
        readonly PhoneSystem _phoneSystem = PhoneSystem.Root;
        Func<License> _license;
        readonly ICrmProcessorFactory _crmProcessorFactory;
        readonly ICallEndedEventSource _callEndedEventSource;
        /// <summary>
        /// Read once in Start; a value that does not parse leaves 0, which makes the handler skip
        /// every call.
        /// </summary>
        int _phoneBookMinMatch;
        Task _processCallsTask;

        BufferBlock<CallEndedArgs> _source;

        public JournalingService(ICrmProcessorFactory crmProcessorFactory, ICallEndedEventSource callEndedEventSource)
        {
            _tenant = _phoneSystem.GetTenant();
            _crmProcessorFactory = crmProcessorFactory;
            _callEndedEventSource = callEndedEventSource;
        }

        public override string ToString()
        {
            return "Journaling service";
        }

        async Task ProcessCalls()
        {
            // OutputAvailableAsync yields false only after the block is completed and its buffer
            // is empty, which ends the loop.
            while (await _source.OutputAvailableAsync())
            {
                try
                {
                    if (_source.TryReceiveAll(out var callsToProcess))
                    {
                        // Processor and template are fetched for each batch, so a change of
                        // default takes effect from the next batch; a missing processor or
                        // template discards the whole batch, not just one call.
                        var processorWrapper = _crmProcessorFactory.Default;

                        if (processorWrapper == null)
                        {
                            Log.Debug("CRM: Call Journaling event received, but CRM Processor is not available, discarding event.");
                            continue;
                        }

                        var processor = processorWrapper.Processor;
                        var template = processorWrapper.Template;

                        if (template == null)
                        {
                            Log.Debug("CRM: Call Journaling event received, but CRM Processor doesn't have a template, discarding event.");
                            continue;
                        }

                        if (template.IsReportCallSupported())
                        {
                            // Bounds how many ReportCall requests for this batch run in parallel; 2
                            // when the template has no Connection element.
                            var maxConcurrency = template.ConnectionOptions?.MaxCouncurrentRequests ?? 2;

                            Log.Info("CRM: about to report {0} calls at maxConcurrency {1}", callsToProcess.Count, maxConcurrency);

                            // Select only wraps each call in a function; none of the lookups or
                            // requests below run until that function is invoked.
                            var jobs = callsToProcess.Select(item => new Func<Task>(() =>
                            {
                                Log.Debug($"CRM: Call Journaling event received, searching for number '{item.PartyCallerId}' in Phonixa Contacts.");

                                PhoneBookEntry contact = null;

                                // The minimum-match parameter is read again for every call; -1 is
                                // replaced by the caller id's length, e.g. an 11-digit caller id
                                // gives 11.
                                var phonebookKey = int.Parse(_phoneSystem.GetParameterValue(ParameterDefinitions.PhonebookMinMatch.Name));

                                // Only the first match for which IsCrmEntry is true is used;
                                // non-CRM phonebook entries are passed over.
                                foreach (var entry in _tenant.FindContacts(item.PartyCallerId, Convert.ToUInt32(phonebookKey == -1 ? item.PartyCallerId.Length : phonebookKey)))
                                {
                                    if (entry.IsCrmEntry())
                                    {
                                        contact = entry;
                                        break;
                                    }
                                }

                                // The raw data is the tag without its first 22 characters and its
                                // last one, e.g. a 30-character tag gives Substring(22, 7); tags
                                // of 23 characters or fewer give an empty string.
                                var contactRawData = contact != null && contact.IsCrmEntry() && contact.Tag.Length > 23 ?
                                    contact.Tag.Substring(22, contact.Tag.Length - 1 - 22) :
                                    "";

                                var agentFirstName = "";
                                var agentLastName = "";
                                var agentEmail = "";

                                // The DN is disposed when the job's function returns; only an
                                // owner that is an Extension supplies agent name and email, others
                                // leave them empty.
                                using var owner = _phoneSystem.GetDNByNumber(item.DnOwner);

                                if (owner != null)
                                {
                                    if (owner is Extension extension)
                                    {
                                        agentFirstName = extension.FirstName;
                                        agentLastName = extension.LastName;
                                        agentEmail = extension.EmailAddress;
                                    }
                                }

                                // Contact name is first and last name joined and trimmed, e.g.
                                // "Ann" with an empty last name gives "Ann"; the company name when
                                // both are empty; the event's PartyName when no CRM contact was
                                // found.
                                return processor.ReportCall(new()
                                {
                                    CallType = ConvertCallType(item.CallType, item.EstablishedTime.HasValue),
                                    PhoneNumber = item.PartyCallerId,
                                    ContactName = contact is not null
                                        ? (string.IsNullOrEmpty(contact.FirstName) && string.IsNullOrEmpty(contact.LastName)
                                            ? contact.CompanyName : $"{contact.FirstName} {contact.LastName}".Trim())
                                        : item.PartyName,
                                    AgentExtension = item.DnOwner,
                                    AgentFirstName = agentFirstName,
                                    AgentLastName = agentLastName,
                                    AgentEmail = agentEmail,
                                    ContactRawData = contactRawData,
                                    StartTime = item.StartTime,
                                    EndTime = item.EndTime,
                                    EstablishedTime = item.EstablishedTime
                                });
                            }));

                            // Awaited before the loop waits again, so batches are reported one
                            // after another while new events collect in the buffer.
                            await Util.RunWithMaxDegreeOfConcurrency(maxConcurrency, jobs);

                            continue;
                        }

                        Log.Debug("CRM: Call Journaling event received, but CRM template doesn't implement the ReportCall scenario, discarding event.");
                    }
                }
                catch (Exception ex)
                {
                    // An exception ends work on the current batch only; the loop keeps waiting for
                    // new events.
                    Log.Error("CRM: Error processing Call Journaling event: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Answered means an established time exists: incoming without one becomes Missed, outgoing
        /// without one Notanswered; a Missed source stays Missed either way, and any unlisted value
        /// maps to Unknown.
        /// </summary>
        static CallType ConvertCallType(CallHistoryReceiver.CallType callType, bool isAnswered)
        {
            switch (callType)
            {
                case CallHistoryReceiver.CallType.Incoming:
                    return isAnswered ? CallType.Inbound : CallType.Missed;
                case CallHistoryReceiver.CallType.Missed:
                    return CallType.Missed;
                case CallHistoryReceiver.CallType.Outgoing:
                    return isAnswered ? CallType.Outbound : CallType.Notanswered;
                case CallHistoryReceiver.CallType.Unknown:
                    return CallType.Unknown;
                default:
                    return CallType.Unknown;
            }
        }

        /// <summary>
        /// The license delegate is stored before the handler is attached because the handler calls
        /// it for each event. Returns at once while the processing loop runs on as
        /// _processCallsTask.
        /// </summary>
        public Task Start(Func<License> license)
        {
            _license = license;
            int.TryParse(_phoneSystem.GetParameterValue("PHONEBOOK_MIN_MATCH"), out _phoneBookMinMatch);

            // The block is created before the handler is attached, so every event finds it.
            _source = new BufferBlock<CallEndedArgs>(new DataflowBlockOptions { BoundedCapacity = JournalingServiceQueueCapacity });

            _callEndedEventSource.OnCallEnded += CallEndedEventSource_OnCallEnded;

            _processCallsTask = ProcessCalls();

            return Task.CompletedTask;
        }

        void CallEndedEventSource_OnCallEnded(object sender, CallEndedArgs e)
        {
            try
            {
                // Checks run in this order, and the first that fails drops the event with a log
                // line: missed leg of a queue or ring-group call that is part of multiple calls,
                // zero min-match or no company directory license, null caller id, caller id
                // shorter than the min-match.
                var journalingCallType = ConvertCallType(e.CallType, e.EstablishedTime.HasValue);

                if (e.IsQueueOrRingGroupCall && journalingCallType == CallType.Missed && e.IsPartOfMultipleCalls)
                {
                    Log.Trace("CRM: missed call event received for a call which is part of multiple calls (ring group or queue) - call journaling in CRM is skipped");
                    return;
                }

                if (_phoneBookMinMatch == 0 || !_license().IsCompanyDirectoryLicensed())
                {
                    Log.Info("CRM: PhoneBookMinMatch is zero or server not licensed - call journaling in CRM is skipped");
                    return;
                }

                if (e.PartyCallerId == null)
                {
                    Log.Info($"CRM: Incoming CallerId is empty - call journaling in CRM is skipped");
                    return;
                }

                // E.g. a min-match of 7 with caller id "12345" skips the call; a min-match of -1
                // never fails this check.
                if (e.PartyCallerId.Length < _phoneBookMinMatch)
                {
                    Log.Info($"CRM: Length of incoming CallerId '{e.PartyCallerId}' is less than {_phoneBookMinMatch} (PHONEBOOK_MIN_MATCH) - call journaling in CRM is skipped");
                    return;
                }

                // Only calls with an outside party are queued; Post also returns false once Stop has
                // completed the block.
                if (e.PartyDNType == global::CallHistory.DNType.ExternalLine && !_source.Post(e))
                {
                    Log.Warn($"CRM: Discarded call journaling due to queue capacity or service stop");
                }
            }
            catch (Exception ex)
            {
                // Exceptions are logged here and not passed back to the event source.
                Log.Error("CRM: JournalingService error handling OnCallEnded - " + ex.ToString());
            }
        }

        public Task Stop()
        {
            // Detaching first stops new posts before the block is completed.
            _callEndedEventSource.OnCallEnded -= CallEndedEventSource_OnCallEnded;

            // Mark the block as complete and allow ReceiveAll to finish.
            _source.Complete();

            // The returned task completes after ProcessCalls has handled the remaining buffered
            // events and left its loop.
            return _processCallsTask;
        }
    }
}
