/*
 * Extension overloads that forward to ICrmProcessor, passing CancellationToken.None or defaults so
 * callers can omit those arguments.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CrmIntegration
{
    public static class CrmProcessorExtensions
    {
        /// <summary>
        /// Takes the token before the interaction type so the type can default to InboundCall, and
        /// reorders the arguments for the interface method.
        /// </summary>
        public static Task<List<CrmSearchResult>> GetContactInfo(this ICrmProcessor processor, string contactNumber, CancellationToken cancellationToken, InteractionTypes interactionTypes = InteractionTypes.InboundCall)
        {
            return processor.GetContactInfo(contactNumber, interactionTypes, cancellationToken);
        }

        public static Task<List<CrmSearchResult>> GetContactInfoByEmail(this ICrmProcessor processor, string email)
        {
            return processor.GetContactInfoByEmail(email, CancellationToken.None);
        }

        public static Task<List<CrmSearchResult>> CreateContactFromClient(this ICrmProcessor processor, string firstName, string lastName, string contactNumber, string email)
        {
            return processor.CreateContactFromClient(firstName, lastName, contactNumber, email, CancellationToken.None);
        }

        /// <summary>
        /// useNoAuthProvider defaults to false, so the authenticated provider is used unless asked
        /// otherwise.
        /// </summary>
        public static Task<string> ExecuteScenarioByName(this ICrmProcessor processor, string scenarioName, IEnumerable<KeyValuePair<string, object>> parameters, bool useNoAuthProvider = false)
        {
            return processor.ExecuteScenarioByName(scenarioName, parameters, useNoAuthProvider, CancellationToken.None);
        }

        public static Task<bool> ReportCall(this ICrmProcessor processor, CallEndedEvent callEndedEvent)
        {
            return processor.ReportCall(callEndedEvent, CancellationToken.None);
        }

        public static Task<bool> ReportChat(this ICrmProcessor processor, ChatEndedEvent chatEndedEvent)
        {
            return processor.ReportChat(chatEndedEvent, CancellationToken.None);
        }

        public static Task<string> LookupFromCallFlowDesigner(this ICrmProcessor processor, EntityTypes entityType,
            CFDQueryTypes queryType, string data)
        {
            return processor.LookupFromCallFlowDesigner(entityType, queryType, data, CancellationToken.None);
        }
    }
}
