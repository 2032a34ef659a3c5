/*
 * Declares the contracts between the CRM integration's parts. They cover the processor that runs
 * template scenarios for lookups, contact creation and call or chat reports. They also cover the
 * factory and wrapper that expose the active template's processor with its configuration, and the
 * storage of template options. The rest are the HTTP, SQL and NoSQL clients that the scenario
 * runner fetches responses through.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace CrmIntegration
{
    public interface ICrmProcessor
    {
        void AttachDebugger(ICrmProcessorDebugger debugger);
        ICrmProcessor CreateKeepingAuth(CrmIntegrationTemplate template, IOptionsStorage optionsStorage);
        Task<List<CrmSearchResult>> GetContactInfo(string contactNumber, InteractionTypes interactionType, CancellationToken token = default);
        Task<List<CrmSearchResult>> GetContactInfoByEmail(string email, CancellationToken token);
        Task<List<CrmSearchResult>> CreateContactFromClient(string firstName, string lastName, string contactNumber, string email, CancellationToken token);
        Task<string> ExecuteScenarioByName(string scenarioName, IEnumerable<KeyValuePair<string, object>> parameters, bool useNoAuthProvider, CancellationToken token);
        Task<bool> ReportCall(CallEndedEvent callEndedEvent, CancellationToken token);
        Task<bool> ReportChat(ChatEndedEvent chatEndedEvent, CancellationToken token);
        Task<string> LookupFromCallFlowDesigner(EntityTypes entityType, CFDQueryTypes cfdQueryType, string data, CancellationToken token);
    }

    public interface ICrmProcessorDebugger
    {
        void ResultObtained(List<CrmSearchResult> results);
        void ExceptionObtained(Exception e);
    }

    /// <summary>
    /// Where the values of the template parameters are kept.
    /// </summary>
    public interface IOptionsStorage
    {
        PbxOptions PbxOptions { get; }
        object GetValue(string name);
        void SetValue(string name, string value);
    }

    public class PbxOptions
    {
        /// <summary>
        /// PbxOptionsStorage fills it from PHONEBOOK_MIN_MATCH, as 0 when that parameter is unset
        /// or not a number.
        /// </summary>
        public int MaxCompareLength { get; set; }
    }

    public interface ICrmProcessorFactory
    {
        /// <summary>
        /// The processor of the active template; null when none is configured.
        /// </summary>
        ICrmProcessorWrapper Default { get; }
    }

    public interface ICrmProcessorWrapper
    {
        ICrmProcessor Processor { get; }
        CrmIntegrationTemplate Template { get; }
        CrmConfiguration Configuration { get; }
    }

    public class CrmConfiguration
    {
        /// <summary>
        /// CrmProcessorFactory sets it from CRM_PHONEBOOK_PRIORITY on every read of Default.
        /// </summary>
        public CrmPhonebookPriority PhonebookPriorityOptions { get; set; }
    }

    internal interface IHttpClientProvider
    {
        ProcessingContext Context { get; set; }
        /// <summary>
        /// ScenarioProcessorBase asks for a new client for each request and disposes it once the
        /// response is read.
        /// </summary>
        Task<HttpClient> Create(CancellationToken token);
    }

    internal interface ISQLClientFactory
    {
        /// <summary>
        /// Called on each SQL scenario run with the connection string evaluated once against the
        /// current variables.
        /// </summary>
        ISqlDatabaseClient CreateSQLDatabaseClient(SQLDatabaseType databaseType, string connectionString);
    }

    internal interface ISqlDatabaseClient
    {
        /// <summary>
        /// The scenario runner parses the returned text as JSON; a null or blank result gives no
        /// matches.
        /// </summary>
        Task<string> Execute(string statement, CancellationToken token);
    }

    internal interface INoSQLClientFactory
    {
        INoSqlDatabaseClient CreateNoSQLDatabaseClient(NoSQLDatabaseType databaseType, string connectionString);
    }

    internal interface INoSqlDatabaseClient
    {
        /// <summary>
        /// The scenario runner calls Insert for the Insert command type and Filter for any other;
        /// commandData is the evaluated command text or the JSON built from CommandData.
        /// </summary>
        Task<string> Filter(string commandData, string database, string collection, CancellationToken token);
        Task<string> Insert(string commandData, string database, string collection, CancellationToken token);
    }

    internal interface IResponseParser
    {
        /// <summary>
        /// The scenario runner calls it only for non-blank text, and matches its rules against the
        /// returned tree.
        /// </summary>
        ResponseRepresentation Parse(string responseText);
    }

    /// <summary>
    /// One step of a number's processor chain: processed tells whether an earlier step handled the number,
    /// localMatches are the phone-book entries found so far.
    /// </summary>
    internal delegate void NumberProcessorFunc(bool processed, IEnumerable<TCX.Configuration.PhoneBookEntry> localMatches);
}
