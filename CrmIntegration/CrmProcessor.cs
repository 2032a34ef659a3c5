/*
 * Runs the scenarios of a CrmIntegrationTemplate to look up contacts by number or email, create
 * contacts, report finished calls and chats, and return raw lookup responses. Each public
 * operation puts its inputs into an IValueManager layered on the shared ProcessingContext. It then
 * hands the selected ProtocolScenario to a scenario processor that uses the HTTP client provider
 * and the SQL and NoSQL factories. Lookups run every matching scenario in entity order, keep only
 * results that pass a match filter, and fall back to a creation scenario when nothing matches.
 * Most public methods catch exceptions, log them, notify the attached debugger and return an empty
 * or false result; ExecuteScenarioByName and ExecuteScenarioWithRetries let exceptions through to
 * their callers.
 */
using CrmIntegration.ActionProcessors;
using GenericUtilsNet;
using LoggerNet;
using Microsoft.Extensions.Http;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using SolbeTor;

namespace CrmIntegration
{
    class CrmProcessor : ICrmProcessor
    {
        /// <summary>
        /// Carries the template, options storage, value manager, expression evaluator and optional
        /// debugger that every method reads.
        /// </summary>
        private readonly ProcessingContext _context;
        private readonly IHttpClientProvider _httpClientProvider;
        private readonly ISQLClientFactory _sqlClientFactory;
        private readonly INoSQLClientFactory _noSqlClientFactory;
        /// <summary>
        /// Called only when ExecuteScenarioByName is asked for the unauthenticated provider, so a
        /// provider is fetched from it on each such call.
        /// </summary>
        private readonly Func<NoAuthHttpClientProvider> _noAuthFactory;

        internal ProcessingContext Context => _context;
        internal IHttpClientProvider HttpClientProvider => _httpClientProvider;

        /// <summary>
        /// The context is created before the provider because the client provider factory is built
        /// from that context.
        /// </summary>
        public CrmProcessor(CrmIntegrationTemplate template, IOptionsStorage optionsStorage, Func<NoAuthHttpClientProvider> noAuthFactory, Func<ProcessingContext, HttpClientProviderFactory> clientProviderFactory, ISQLClientFactory sqlClientFactory, INoSQLClientFactory noSqlClientFactory)
        {
            this._noAuthFactory = noAuthFactory;
            this._context = new ProcessingContext(template, optionsStorage);
            this._httpClientProvider = clientProviderFactory(_context).GetProvider();
            this._sqlClientFactory = sqlClientFactory;
            this._noSqlClientFactory = noSqlClientFactory;
        }

        /// <summary>
        /// Builds a sibling for another template that reuses the source's factories and HTTP
        /// provider instance, so authentication state carried by them is kept.
        /// </summary>
        private CrmProcessor(CrmProcessor other, CrmIntegrationTemplate template, IOptionsStorage optionsStorage)
        {
            this._noAuthFactory = other._noAuthFactory;
            this._context = other._context.CreateKeepingAuth(template, optionsStorage);
            this._httpClientProvider = other._httpClientProvider;
            // The provider object is shared, so setting Context here rebinds it for the source
            // processor as well; after this, both processors' requests see the new context.
            this._httpClientProvider.Context = this._context;
            this._sqlClientFactory = other._sqlClientFactory;
            this._noSqlClientFactory = other._noSqlClientFactory;
        }

        public void AttachDebugger(ICrmProcessorDebugger debugger)
        {
            _context.AttachDebugger(debugger);
        }

        public ICrmProcessor CreateKeepingAuth(CrmIntegrationTemplate template, IOptionsStorage optionsStorage)
        {
            return new CrmProcessor(this, template, optionsStorage);
        }

        /// <summary>
        /// Validates the number, normalizes it, runs every scenario without an Id and keeps results
        /// whose phones match the normalized number and that carry a name. If nothing matches, it
        /// runs the "CreateContactRecord" scenario, except for chats.
        /// </summary>
        public async Task<List<CrmSearchResult>> GetContactInfo(string contactNumber, InteractionTypes interactionType, CancellationToken token = default)
        {
            try
            {
                var result = new List<CrmSearchResult>();
                // Numbers with disallowed characters return the empty list at once and still
                // report that empty result to the debugger.
                if (!PhoneMatcher.TelephoneContainsValidChars(contactNumber))
                {
                    Log.Debug("Number includes invalid characters: '" + contactNumber + "'. Lookup will not be performed.");
                    _context.Debugger?.ResultObtained(result);
                    return result;
                }
                
                // The WebRTC endpoint's own extension is never looked up; the comparison uses the
                // number as received, before normalization.
                if (WebRTCEndpointExtension.Instance.ExtensionNumber == contactNumber)
                {
                    Log.Debug("Lookup will not be performed for WebRTC Endpoint Extension Number: '" + contactNumber + "'.");
                    _context.Debugger?.ResultObtained(result);
                    return result;
                }

                // Built from the raw number before normalization, so the creation scenario
                // receives the number exactly as it arrived, while lookups get the normalized one.
                IValueManager fullContactNumberCustomManager = _context.ValueManager.With(new NumberValueProvider(contactNumber, interactionType, result));
                // Falls back to default NumberOptions when the template has none.
                contactNumber = PhoneMatcher.NormalizePhoneNumber(contactNumber, _context.Template.NumberOptions ?? new NumberOptions(),
                    _context.ExpressionEvaluator);

                IValueManager customManager = _context.ValueManager.With(new NumberValueProvider(contactNumber, interactionType, result));

                // Scenarios with a null or empty Id are the number lookup scenarios; any scenario
                // with an Id is excluded here.
                var noIdScenarios = _context.Template.Scenarios.Where(s => string.IsNullOrEmpty(s.Id));
                // The filter lambdas capture contactNumber after it was reassigned, so both lookup
                // and creation results are matched against the normalized number. For Chat the
                // fallback yields an empty list, so no contact is created.
                return await GetContactInfoFromCrm(
                    result, noIdScenarios, customManager,
                    predicateResult => ResultContainsPhone(predicateResult, contactNumber) && ResultContainsName(predicateResult),
                    () => interactionType == InteractionTypes.Chat ? Task.FromResult(new List<CrmSearchResult>()) : 
                        CreateContactRecord(
                            fullContactNumberCustomManager, "CreateContactRecord", predicateResult => 
                                ResultContainsPhone(predicateResult, contactNumber) && ResultContainsName(predicateResult), 
                            token),
                    token);
            }
            catch (Exception ex)
            {
                // A fresh empty list is returned, so results already gathered before the exception
                // are dropped; contactNumber may already hold the normalized value here.
                Log.Error($"Exception executing contact lookup for number '{contactNumber}': {ex}");
                _context.Debugger?.ExceptionObtained(ex);
                return new List<CrmSearchResult>();
            }
        }

        public async Task<List<CrmSearchResult>> GetContactInfoByEmail(string email, CancellationToken token)
        {
            // Lowercased once so the lookup variable and the result filter use the same text; a
            // null email stays null.
            string emailLowercase = email?.ToLower();
            try
            {
                var result = new List<CrmSearchResult>();
                IValueManager customManager = _context.ValueManager.With(
                    new EmailValueProvider(emailLowercase, result));

                // Only scenarios whose Id starts with "LookupByEmail" take part; email lookups
                // never fall back to creating a contact.
                var emailScenarios = _context.Template.Scenarios.Where(s => !string.IsNullOrEmpty(s.Id) && s.Id.StartsWith("LookupByEmail"));
                return await GetContactInfoFromCrm(
                    result, emailScenarios, customManager, 
                    predicateResult => ResultContainsEmail(predicateResult, emailLowercase) && ResultContainsName(predicateResult),
                    () => Task.FromResult(new List<CrmSearchResult>()),
                    token);
            }
            catch (Exception ex)
            {
                Log.Error($"Exception executing contact lookup for email '{emailLowercase}': {ex}");
                _context.Debugger?.ExceptionObtained(ex);
                return new List<CrmSearchResult>();
            }
        }

        /// <summary>
        /// Exposes the names, number and lowercased email as variables and runs the
        /// "CreateContactRecordFromClient" scenario.
        /// </summary>
        public async Task<List<CrmSearchResult>> CreateContactFromClient(string firstName, string lastName, string contactNumber, string email, CancellationToken token)
        {
            string emailLowercase = email?.ToLower();
            try
            {
                VariablesProvider variablesProvider = new VariablesProvider();
                variablesProvider.AddVariable("FirstName", firstName);
                variablesProvider.AddVariable("LastName", lastName);
                variablesProvider.AddVariable("Number", contactNumber);
                variablesProvider.AddVariable("Email", emailLowercase);

                IValueManager customManager = _context.ValueManager.With(variablesProvider);
                return await CreateContactRecord(
                    customManager, "CreateContactRecordFromClient", r =>
                        (string.IsNullOrEmpty(contactNumber) || ResultContainsPhone(r, contactNumber)) &&
                        (string.IsNullOrEmpty(emailLowercase) || ResultContainsEmail(r, emailLowercase)) &&
                        ResultContainsName(r),
                    token);
            }
            catch (Exception ex)
            {
                Log.Error($"Exception executing contact creation for firstName='{firstName}', lastName='{lastName}', number='{contactNumber}', email='{emailLowercase}': {ex}");
                _context.Debugger?.ExceptionObtained(ex);
                return new List<CrmSearchResult>();
            }
        }

        /// <summary>
        /// Runs the first scenario whose Id equals scenarioId and returns its filtered results. A
        /// missing scenario or an exception yields an empty list instead of an error.
        /// </summary>
        private async Task<List<CrmSearchResult>> CreateContactRecord(IValueManager customManager, string scenarioId, Func<CrmSearchResult, bool> filterResultsFunctor, CancellationToken token)
        {
            try
            {
                SearchNumberScenarioProcessor scenarioProcessor = new SearchNumberScenarioProcessor(_context, _httpClientProvider, _sqlClientFactory, _noSqlClientFactory, customManager);
                var scenario = _context.Template.Scenarios.FirstOrDefault(s => s.Id == scenarioId);
                if (scenario != null)
                {
                    await scenarioProcessor.Execute(scenario, token);
                    var filteredResults = scenarioProcessor.Result.Where(r => filterResultsFunctor(r)).ToList();
                    _context.Debugger?.ResultObtained(filteredResults);
                    return filteredResults;
                }
                Log.Warn("Contact creation scenario with ID='" + scenarioId + "' couldn't be found, contact will not be created.");
            }
            catch (Exception e)
            {
                // Only the exception message is logged here, unlike the public methods that log
                // the whole exception.
                Log.Error("Exception during contact creation: " + e.Message);
                _context.Debugger?.ExceptionObtained(e);
            }

            return new List<CrmSearchResult>();
        }

        /// <summary>
        /// The processor is created once and reused for every scenario, and matches are added into
        /// the caller's result list, which the caller also gave to the value provider.
        /// </summary>
        private async Task<List<CrmSearchResult>> GetContactInfoFromCrm(
            List<CrmSearchResult> result, IEnumerable<ProtocolScenario> scenariosToProcess, 
            IValueManager customManager, Func<CrmSearchResult, bool> filterResultsFunctor, Func<Task<List<CrmSearchResult>>> createContactRecordFunctor, CancellationToken token)
        {
            SearchNumberScenarioProcessor scenarioProcessor = new SearchNumberScenarioProcessor(_context, _httpClientProvider, _sqlClientFactory, _noSqlClientFactory, customManager);
            // Sorts by the position of the scenario's EntityId in the '/'-separated evaluated
            // EntityOrder. For example, "Contact/Lead" gives Lead the key 1. A missing setting, an
            // absent entity or a failed evaluation gives key 0. OrderBy is stable, so equal keys
            // keep template order, and keys are computed when the foreach starts.
            var orderedScenarios = scenariosToProcess.OrderBy(scenario => {
                try
                {
                    Log.Trace("Obtaining scenario entity order for entity '" + scenario.EntityId + "'");
                    if (!string.IsNullOrEmpty(scenario.EntityId) && !string.IsNullOrEmpty(scenario.EntityOrder))
                    {
                        var parsedOrder = _context.ExpressionEvaluator.ParseExpression(scenario.EntityOrder, false, customManager).Split('/');
                        for (int order = 0; order < parsedOrder.Length; order++)
                        {
                            if (parsedOrder[order] == scenario.EntityId)
                            {
                                Log.Trace($"Obtained scenario entity order '{order}' for entity '{scenario.EntityId}'");
                                return order;
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Error($"Exception obtaining scenario entity order: {e}");
                }
                Log.Trace("Ordering configuration not found, using scenario entity order 0 for entity '" + scenario.EntityId + "'");
                return 0;
            });
            foreach (var scenario in orderedScenarios)
            {
                // Cleared because the same processor runs every scenario; without it, earlier
                // results would be filtered and added again.
                scenarioProcessor.Result.Clear();
                await scenarioProcessor.Execute(scenario, token);
                // Results accumulate across scenarios with no removal of duplicates.
                result.AddRange(scenarioProcessor.Result.Where(r => filterResultsFunctor(r)));
            }

            // The creation fallback runs only when no scenario produced a matching result.
            if (result.Count > 0)
            {
                _context.Debugger?.ResultObtained(result);
                return result;
            }

            return await createContactRecordFunctor();
        }

        /// <summary>
        /// Rejects results without any name field, logging each rejection.
        /// </summary>
        private static bool ResultContainsName(CrmSearchResult result)
        {
            if (!result.HasName())
            {
                Log.Debug("Result returned does not include a name field (FirstName/LastName/CompanyName). Result will not be included.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// A result matches when any of its phone numbers matches, using the PBX maximum compare
        /// length.
        /// </summary>
        private bool ResultContainsPhone(CrmSearchResult result, string contactNumber)
        {
            var maxLength = _context.OptionsStorage.PbxOptions.MaxCompareLength;
            return result.GetAllPhoneNumbers().Any(n => PhoneMatcher.TelephoneMatches(contactNumber, n, false, maxLength));
        }

        private bool ResultContainsEmail(CrmSearchResult result, string email)
        {
            // Case-insensitive comparison; a result matches only when its Email equals the
            // searched address apart from case.
            return string.Compare(result.Email, email, true) == 0;
        }

        /// <summary>
        /// Exposes each parameter as a variable and runs the scenario whose Id equals scenarioName.
        /// Single throws when no scenario or more than one has that Id. Exceptions are not caught
        /// here, and the processor's string Result is returned.
        /// </summary>
        public async Task<string> ExecuteScenarioByName(string scenarioName, IEnumerable<KeyValuePair<string, object>> parameters, bool useNoAuthProvider, CancellationToken token)
        {
            var variablesProvider = new VariablesProvider();
            foreach (var parameter in parameters)
            {
                variablesProvider.AddVariable(parameter.Key, parameter.Value);
            }
            var customManager = _context.ValueManager.With(variablesProvider);
            var scenarioProcessor = new ResultVariableScenarioProcessor(_context, useNoAuthProvider ? _noAuthFactory() : _httpClientProvider, _sqlClientFactory, _noSqlClientFactory, customManager);
            await scenarioProcessor.Execute(_context.Template.Scenarios.Single(s => s.Id == scenarioName), token);
            return scenarioProcessor.Result;
        }

        /// <summary>
        /// Retries the scenario for as long as it raises TooManyRequestsException with a usable
        /// Retry-After header, and returns true on the first success. Any other exception,
        /// including cancellation during the wait, leaves the loop.
        /// </summary>
        public async Task<bool> ExecuteScenarioWithRetries(string scenarioId, Dictionary<string, object> parameters, CancellationToken token)
        {
            while(true)
            {
                try
                {
                    await ExecuteScenarioByName(scenarioId, parameters, false, token);
                    return true;
                }
                catch (TooManyRequestsException exception)
                {
                    // Without a Retry-After header there is no wait time to honor, so the 429
                    // becomes a failure.
                    var retryConditionHeaderValue = exception.RetryAfterHeader;
                    if (retryConditionHeaderValue == null)
                    {
                        throw new Exception("429 TooManyRequests response received, but Retry-After header is not present.", exception);
                    }
                    
                    // A relative Retry-After, such as 120 seconds, waits 120000 ms before running
                    // the scenario again.
                    if (retryConditionHeaderValue.Delta.HasValue)
                    {
                        Log.Warn($"429 TooManyRequests response received, waiting {retryConditionHeaderValue.Delta.Value.TotalMilliseconds} milliseconds and retrying");
                        await Task.Delay(retryConditionHeaderValue.Delta.Value, token);
                        continue;
                    }
                    if (retryConditionHeaderValue.Date.HasValue)
                    {
                        // An absolute retry date becomes a wait time from now; a date already in
                        // the past means no wait.
                        var delta = retryConditionHeaderValue.Date.Value.Subtract(DateTimeOffset.UtcNow);
                        if (delta < TimeSpan.Zero) delta = TimeSpan.Zero;
                        Log.Warn($"429 TooManyRequests response received, waiting {delta.TotalMilliseconds} milliseconds and retrying");
                        await Task.Delay(delta, token);
                        continue;
                    }        
                    
                    // A header with neither a delta nor a date cannot be turned into a wait time.
                    throw new Exception("429 TooManyRequests response received, but Retry-After header is invalid.", exception);
                }
            }
        }

        /// <summary>
        /// Turns a finished call into the "ReportCall" scenario's parameters and runs it with 429
        /// retries; any failure is logged and returns false.
        /// </summary>
        public async Task<bool> ReportCall(CallEndedEvent callEndedEvent, CancellationToken token)
        {
            try
            {
                // Missed calls count as inbound for CallDirection.
                bool incoming = callEndedEvent.CallType == CallType.Inbound || callEndedEvent.CallType == CallType.Missed;
                string contactEntityId = "";
                string contactEntityType = "";
                // ContactRawData "42|Lead" gives EntityId "42" and EntityType "Lead"; any other
                // number of '|'-separated parts leaves both empty.
                string[] split = callEndedEvent.ContactRawData.Split('|');
                if (split.Length == 2)
                {
                    contactEntityId = split[0];
                    contactEntityType = split[1];
                }

                var callTimespan = callEndedEvent.EndTime - callEndedEvent.StartTime;
                // DateTime uses the current culture's short date and time in local time. The
                // Millis entries are Unix milliseconds, with -1 for established times when
                // EstablishedTime has no value. Duration is "05:07" for 5 min 7 s and "1:02:03"
                // for 1 h 2 min 3 s.
                var reportCallParameters = new Dictionary<string, object>
                {
                    { "CallType", callEndedEvent.CallType.ToString() },
                    { "Number", callEndedEvent.PhoneNumber },
                    { "CallDirection", incoming ? "Inbound" : "Outbound" },
                    { "Name", callEndedEvent.ContactName ?? "" },
                    { "EntityId", contactEntityId ?? "" },
                    { "EntityType", contactEntityType ?? "" },
                    { "DateTime", $"{callEndedEvent.StartTime.ToLocalTime():d} {callEndedEvent.StartTime.ToLocalTime():t}" },
                    { "CallStartTimeUTC", callEndedEvent.StartTime },
                    { "CallStartTimeLocal", callEndedEvent.StartTime.ToLocalTime() },
                    { "CallEstablishedTimeUTC", callEndedEvent.EstablishedTime },
                    { "CallEstablishedTimeLocal", callEndedEvent.EstablishedTime?.ToLocalTime() },
                    { "CallEndTimeUTC", callEndedEvent.EndTime },
                    { "CallEndTimeLocal", callEndedEvent.EndTime.ToLocalTime() },
                    { "CallStartTimeUTCMillis", new DateTimeOffset(callEndedEvent.StartTime).ToUnixTimeMilliseconds() },
                    { "CallStartTimeLocalMillis", new DateTimeOffset(callEndedEvent.StartTime.ToLocalTime()).ToUnixTimeMilliseconds() },
                    { "CallEstablishedTimeUTCMillis", callEndedEvent.EstablishedTime.HasValue ? new DateTimeOffset(callEndedEvent.EstablishedTime.Value).ToUnixTimeMilliseconds() : -1L },
                    { "CallEstablishedTimeLocalMillis", callEndedEvent.EstablishedTime.HasValue ? new DateTimeOffset(callEndedEvent.EstablishedTime.Value.ToLocalTime()).ToUnixTimeMilliseconds() : -1L },
                    { "CallEndTimeUTCMillis", new DateTimeOffset(callEndedEvent.EndTime).ToUnixTimeMilliseconds() },
                    { "CallEndTimeLocalMillis", new DateTimeOffset(callEndedEvent.EndTime.ToLocalTime()).ToUnixTimeMilliseconds() },
                    { "Agent", callEndedEvent.AgentExtension },
                    { "AgentFirstName", callEndedEvent.AgentFirstName ?? "" },
                    { "AgentLastName", callEndedEvent.AgentLastName ?? "" },
                    { "AgentEmail", callEndedEvent.AgentEmail?.ToLower() ?? "" },
                    { "DurationTimespan", callTimespan },
                    { "Duration", $"{callTimespan.ToString(callTimespan.TotalHours < 1 ? @"mm\:ss" : @"h\:mm\:ss")}" }
                };

                return await ExecuteScenarioWithRetries("ReportCall", reportCallParameters, token);
            }
            catch (Exception e)
            {
                Log.Error($"Exception during call reporting: {e}");
                _context.Debugger?.ExceptionObtained(e);
                return false;
            }
        }

        /// <summary>
        /// Same as ReportCall but for the "ReportChat" scenario. It adds the email, queue extension
        /// and messages and omits call type and direction.
        /// </summary>
        public async Task<bool> ReportChat(ChatEndedEvent chatEndedEvent, CancellationToken token)
        {
            try
            {
                string contactEntityId = "";
                string contactEntityType = "";
                string[] split = chatEndedEvent.ContactRawData.Split('|');
                if (split.Length == 2)
                {
                    contactEntityId = split[0];
                    contactEntityType = split[1];
                }

                var chatTimespan = chatEndedEvent.ChatEndDateTime - chatEndedEvent.ChatStartDateTime;
                // ChatMessages gets backslashes before double and single quotes, so He said "hi"
                // becomes He said \"hi\".
                var reportChatParameters = new Dictionary<string, object>
                {
                    { "Number", chatEndedEvent.PhoneNumber ?? "" },
                    { "Email", chatEndedEvent.Email?.ToLower() ?? "" },
                    { "Name", chatEndedEvent.ContactName ?? "" },
                    { "ChatMessages", chatEndedEvent.ChatMessages.Replace("\"", "\\\"").Replace("'", "\\'") },
                    { "QueueExtension", chatEndedEvent.QueueExtension ?? "" },
                    { "Agent", chatEndedEvent.AgentExtension },
                    { "AgentFirstName", chatEndedEvent.AgentFirstName ?? "" },
                    { "AgentLastName", chatEndedEvent.AgentLastName ?? "" },
                    { "AgentEmail", chatEndedEvent.AgentEmail?.ToLower() ?? "" },
                    { "EntityId", contactEntityId ?? "" },
                    { "EntityType", contactEntityType ?? "" },
                    { "DateTime", $"{chatEndedEvent.ChatStartDateTime.ToLocalTime():d} {chatEndedEvent.ChatStartDateTime.ToLocalTime():t}" },
                    { "ChatStartTimeUTC", chatEndedEvent.ChatStartDateTime },
                    { "ChatStartTimeLocal", chatEndedEvent.ChatStartDateTime.ToLocalTime() },
                    { "ChatEndTimeUTC", chatEndedEvent.ChatEndDateTime },
                    { "ChatEndTimeLocal", chatEndedEvent.ChatEndDateTime.ToLocalTime() },
                    { "ChatStartTimeUTCMillis", new DateTimeOffset(chatEndedEvent.ChatStartDateTime).ToUnixTimeMilliseconds() },
                    { "ChatStartTimeLocalMillis", new DateTimeOffset(chatEndedEvent.ChatStartDateTime.ToLocalTime()).ToUnixTimeMilliseconds() },
                    { "ChatEndTimeUTCMillis", new DateTimeOffset(chatEndedEvent.ChatEndDateTime).ToUnixTimeMilliseconds() },
                    { "ChatEndTimeLocalMillis", new DateTimeOffset(chatEndedEvent.ChatEndDateTime.ToLocalTime()).ToUnixTimeMilliseconds() },
                    { "DurationTimespan", chatTimespan },
                    { "Duration", $"{chatTimespan.ToString(chatTimespan.TotalHours < 1 ? @"mm\:ss" : @"h\:mm\:ss")}" }
                };

                return await ExecuteScenarioWithRetries("ReportChat", reportChatParameters, token);
            }
            catch (Exception e)
            {
                Log.Error($"Exception during chat reporting: {e}");
                _context.Debugger?.ExceptionObtained(e);
                return false;
            }
        }

        /// <summary>
        /// Runs scenario "LookupFromCFD_&lt;EntityType&gt;_&lt;QueryType&gt;" and returns its full
        /// response text, or an empty string on any exception, including a missing scenario.
        /// </summary>
        public async Task<string> LookupFromCallFlowDesigner(EntityTypes entityType, CFDQueryTypes cfdQueryType, string data, CancellationToken token)
        {
            try
            {
                var customVariablesProvider = new VariablesProvider();
                customVariablesProvider.AddVariable("EntityType", entityType.ToString());
                customVariablesProvider.AddVariable("QueryType", cfdQueryType.ToString());
                // The data is named "Number" for LookupNumber, "EntityID" for LookupID and "Query"
                // for any other query type, so the scenario must read the matching variable.
                string queryParameter = cfdQueryType == CFDQueryTypes.LookupNumber ? "Number" : cfdQueryType == CFDQueryTypes.LookupID ? "EntityID" : "Query";
                customVariablesProvider.AddVariable(queryParameter, data);

                string scenarioName = "LookupFromCFD_" + entityType.ToString() + "_" + cfdQueryType.ToString();
                IValueManager customManager = _context.ValueManager.With(customVariablesProvider);
                var scenarioProcessor = new FullResponseScenarioProcessor(_context, _httpClientProvider, _sqlClientFactory, _noSqlClientFactory, customManager);
                await scenarioProcessor.Execute(_context.Template.Scenarios.Single(s => s.Id == scenarioName), token);
                return scenarioProcessor.Result;
            }
            catch (Exception ex)
            {
                Log.Error($"Exception during lookup from Call Flow Designer: {ex}");
                _context.Debugger?.ExceptionObtained(ex);
                return string.Empty;
            }
        }
    }
}
