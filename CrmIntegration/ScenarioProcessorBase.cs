/*
 * Base of the scenario runners. Run skips a scenario whose SkipIf is true; otherwise it fetches a
 * response from the HTTP, SQL or NoSQL client, parses it and collects the matches of its rule
 * groups. For each match it reads the scenario's variables and lets the subclass layer them onto
 * the value manager. It then either recurses into the scenario named by Outputs.Next or calls
 * ProcessFinalResult. Request bodies are built as JSON from nested values, objects and arrays,
 * each of which may be skipped by its own conditions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SolbeTor;

namespace CrmIntegration
{
    /// <summary>
    /// Runs one scenario: sends its request (REST), statement (SQL) or command (NoSQL), parses the answer,
    /// finds the parts that match the scenario's rules, reads the variables from each match and hands them
    /// to the next scenario or to the subclass's final step.
    /// </summary>
    internal abstract class ScenarioProcessorBase
    {
        /// <summary>
        /// Supplies the expression evaluator and the template in which Outputs.Next ids are looked
        /// up.
        /// </summary>
        protected readonly ProcessingContext _context;
        private readonly IHttpClientProvider _httpClientProvider;
        private readonly ISQLClientFactory _sqlClientFactory;
        private readonly INoSQLClientFactory _noSqlClientFactory;
        /// <summary>
        /// The value manager the first scenario of a chain starts from; later scenarios get the one
        /// ProcessValueManager returns.
        /// </summary>
        private readonly IValueManager _valueManager;

        protected ScenarioProcessorBase(ProcessingContext context, IHttpClientProvider httpClientProvider,
            ISQLClientFactory sqlClientFactory, INoSQLClientFactory noSqlClientFactory, IValueManager valueManager)
        {
            _context = context;
            _httpClientProvider = httpClientProvider;
            _sqlClientFactory = sqlClientFactory;
            _noSqlClientFactory = noSqlClientFactory;
            _valueManager = valueManager;
        }

        /// <summary>
        /// The raw body of the last response; "" before any.
        /// </summary>
        protected string ResponseText { get; private set; } = "";

        /// <summary>
        /// The returned task completes only after every match's follow-up scenarios and final steps
        /// have run, one after another.
        /// </summary>
        public Task Execute(ProtocolScenario scenario, CancellationToken token)
        {
            return Run(scenario, _valueManager, token);
        }

        /// <summary>
        /// Called for each match of the last scenario in a chain, or once with the incoming value
        /// manager when nothing matched and Outputs.AllowEmpty is true.
        /// </summary>
        protected abstract void ProcessFinalResult(ProtocolScenario scenario, IValueManager valueManager);

        /// <summary>
        /// Returns the value manager through which a match's variables reach the next scenario or
        /// the final step.
        /// </summary>
        protected abstract IValueManager ProcessValueManager(IValueManager valueManager, VariablesProvider variables);

        private async Task Run(ProtocolScenario scenario, IValueManager valueManager, CancellationToken token)
        {
            // SkipIf is read from the part the scenario type uses: Request for REST, Query for
            // SQL, Command for NoSQL.
            var skipIf = scenario.ScenarioType == ScenarioType.REST ? scenario.Request?.SkipIf
                : scenario.ScenarioType == ScenarioType.SQLDatabase ? scenario.Query?.SkipIf : scenario.Command?.SkipIf;
            // bool.Parse throws unless the evaluated text is true or false, ignoring case; a
            // skipped scenario leaves ResponseText as it was and produces no final result.
            if (!string.IsNullOrEmpty(skipIf) && bool.Parse(_context.ExpressionEvaluator.ParseExpression(skipIf, true, valueManager)))
            {
                return;
            }

            // A null response is kept as "", so blank responses skip parsing and lead to no
            // matches.
            ResponseText = await GetResponse(scenario, valueManager, token) ?? "";
            ResponseRepresentation root = null;
            if (!string.IsNullOrWhiteSpace(ResponseText))
            {
                // REST responses go through the parser selected by the request's settings;
                // database results are always read as JSON.
                root = scenario.ScenarioType == ScenarioType.REST
                    ? new ResponseParserFactory(_context).GetParser(scenario.Request).Parse(ResponseText)
                    : new JsonResponseParser().Parse(ResponseText);
            }

            var matcher = new ResponseMatcher(_context, valueManager);
            var matches = new List<MatchingPath>();
            if (root != null)
            {
                // Groups without rules are ignored, and matches of the remaining groups are
                // concatenated without removing duplicates.
                var groups = (scenario.RuleGroups ?? Array.Empty<MatchingRuleGroup>()).Where(g => g.Rules != null && g.Rules.Any()).ToList();
                if (groups.Count == 0)
                {
                    // Without rules the whole response is the one match.
                    matches.Add(new MatchingPath(new Stack<MatchingElement>(new[] { new MatchingElement(null, root, null) })));
                }
                foreach (var group in groups)
                {
                    matches.AddRange(matcher.FindMatching(root, group.Rules));
                }
            }

            if (matches.Count == 0)
            {
                // Without AllowEmpty an empty result ends the chain silently here.
                if (scenario.Outputs?.AllowEmpty == true)
                {
                    ProcessFinalResult(scenario, valueManager);
                }
                return;
            }

            foreach (var match in matches)
            {
                var variables = new VariablesProvider();
                foreach (var variable in scenario.Variables ?? Array.Empty<ScenarioVariable>())
                {
                    // Each variable starts from the whole match; a Filter narrows it to the first
                    // sub-part matching its rules, and a variable whose filter finds nothing is
                    // still added, as null.
                    var path = match;
                    if (variable.Filter != null && variable.Filter.Any())
                    {
                        path = matcher.FindMatching(match, variable.Filter).FirstOrDefault();
                        if (path == null)
                        {
                            variables.AddVariable(variable.Name, null);
                            continue;
                        }
                    }
                    var lookupValue = string.IsNullOrEmpty(variable.LookupValue) ? null
                        : _context.ExpressionEvaluator.ParseExpression(variable.LookupValue, false, valueManager);
                    // Path is split on dots into trimmed steps, so " data . id " gives data and
                    // id; an empty Path gives one empty step.
                    var elements = (variable.Path ?? "").Trim().Split('.').Select(e => e.Trim()).ToArray();
                    variables.AddVariable(variable.Name, path.GetValue(elements, lookupValue));
                }

                // Each match fills a fresh VariablesProvider and layers it onto the same incoming
                // valueManager, not onto a previous match's result.
                var nextManager = ProcessValueManager(valueManager, variables);
                if (!string.IsNullOrEmpty(scenario.Outputs?.Next))
                {
                    // Single throws when no scenario, or more than one, has the Next id; the next
                    // scenario runs to completion before the following match is handled.
                    await Run(_context.Template.Scenarios.Single(s => s.Id == scenario.Outputs.Next), nextManager, token);
                }
                else
                {
                    ProcessFinalResult(scenario, nextManager);
                }
            }
        }

        /// <summary>
        /// Evaluates a template text passes times (at least once), so a result that is itself a template
        /// can be expanded.
        /// </summary>
        protected string Evaluate(string text, int passes, IValueManager valueManager)
        {
            var result = text;
            // With passes 2, text "[A]" where A holds "[B]" gives B's value; 0 or a negative count
            // still evaluates once.
            passes = passes > 0 ? passes : 1;

            while (passes-- > 0)
            {
                result = _context.ExpressionEvaluator.ParseExpression(result, false, valueManager);
            }

            return result;
        }

        private async Task<string> GetResponse(ProtocolScenario scenario, IValueManager valueManager, CancellationToken token)
        {
            switch (scenario.ScenarioType)
            {
                case ScenarioType.SQLDatabase:
                {
                    var query = scenario.Query;
                    var statement = Evaluate(query.Statement, query.StatementPasses, valueManager);
                    var client = _sqlClientFactory.CreateSQLDatabaseClient(query.DatabaseType, Evaluate(query.ConnectionString, 1, valueManager));
                    return await client.Execute(statement, token);
                }
                case ScenarioType.NoSQLDatabase:
                {
                    var command = scenario.Command;
                    // A non-empty Command text wins; only when it is empty is the command built as
                    // JSON from CommandData.
                    var text = !string.IsNullOrEmpty(command.Command) ? Evaluate(command.Command, command.CommandPasses, valueManager)
                        : BuildObject(command.CommandData, valueManager).ToString(Formatting.None);
                    var client = _noSqlClientFactory.CreateNoSQLDatabaseClient(command.DatabaseType, Evaluate(command.ConnectionString, 1, valueManager));
                    var database = Evaluate(command.Database, 1, valueManager);
                    var collection = Evaluate(command.Collection, 1, valueManager);
                    return command.CommandType == NoSQLDatabaseCommandType.Insert
                        ? await client.Insert(text, database, collection, token)
                        : await client.Filter(text, database, collection, token);
                }
                default:
                    return await SendRequest(scenario.Request, valueManager, token);
            }
        }

        private async Task<string> SendRequest(ScenarioRequest request, IValueManager valueManager, CancellationToken token)
        {
            using var client = await _httpClientProvider.Create(token);
            var url = Evaluate(request.Url, 1, valueManager);
            string body = null;
            // PostValues win over Message when they have content and are not skipped; with
            // neither, the request has no body and no content type.
            if (request.PostValues.HasContent() && !request.PostValues.IsSkipped(_context, valueManager))
            {
                body = BuildObject(request.PostValues, valueManager).ToString(Formatting.None);
            }
            else if (!string.IsNullOrEmpty(request.Message))
            {
                body = Evaluate(request.Message, request.MessagePasses, valueManager);
            }

            using var message = new HttpRequestMessage(new HttpMethod(request.RequestType.ToString()), url);
            foreach (var header in request.Headers ?? Array.Empty<RequestValue>())
            {
                if (!header.IsSkipped(_context, valueManager))
                {
                    // TryAddWithoutValidation skips format checks and does not throw, and returns
                    // false without adding a content header such as Content-Type.
                    message.Headers.TryAddWithoutValidation(header.Key, header.Evaluate(_context, valueManager));
                }
            }
            if (body != null)
            {
                // ASCII and Unicode (UTF-16) select those encodings and every other value gives
                // UTF-8; without RequestContentType the media type is application/json.
                var encoding = request.RequestEncoding == RequestEncodingType.ASCII ? Encoding.ASCII
                    : request.RequestEncoding == RequestEncodingType.Unicode ? Encoding.Unicode : Encoding.UTF8;
                message.Content = new StringContent(body, encoding,
                    string.IsNullOrEmpty(request.RequestContentType) ? "application/json" : request.RequestContentType);
            }

            using var response = await client.SendAsync(message, token);
            // Status 429 is checked before the general success test so callers get a distinct
            // exception carrying the Retry-After header.
            if ((int)response.StatusCode == 429)
            {
                throw new TooManyRequestsException(response.Headers.RetryAfter);
            }
            if (!response.IsSuccessStatusCode)
            {
                throw new HttpRequestException($"{request.RequestType} {url} answered {(int)response.StatusCode} {response.ReasonPhrase}");
            }
            return await response.Content.ReadAsStringAsync(token);
        }

        private JObject BuildObject(RequestObject requestObject, IValueManager valueManager)
        {
            var result = new JObject();
            foreach (var item in Items(requestObject, valueManager))
            {
                // The indexer sets rather than adds, so a later item with the same key replaces an
                // earlier one.
                result[item.Key] = Build(item, valueManager);
            }
            return result;
        }

        /// <summary>
        /// The values, objects and arrays of an object that are not skipped by If/SkipIf.
        /// </summary>
        private IEnumerable<RequestItem> Items(RequestObject requestObject, IValueManager valueManager)
        {
            // The order is all Values, then all Objects, then all Arrays, whatever their order in
            // the template.
            return (requestObject.Values ?? Array.Empty<RequestValue>()).Cast<RequestItem>()
                .Concat(requestObject.Objects ?? Array.Empty<RequestObject>())
                .Concat(requestObject.Arrays ?? Array.Empty<RequestArray>())
                .Where(item => !item.IsSkipped(_context, valueManager));
        }

        private JToken Build(RequestItem item, IValueManager valueManager)
        {
            switch (item)
            {
                case RequestObject requestObject:
                    return BuildObject(requestObject, valueManager);
                case RequestArray requestArray:
                    // Array items are filtered by their own skip conditions and built recursively,
                    // so arrays may hold objects and further arrays.
                    return new JArray((requestArray.Items ?? Array.Empty<RequestItem>())
                        .Where(x => !x.IsSkipped(_context, valueManager)).Select(x => Build(x, valueManager)));
                default:
                    return Convert((RequestValue)item, valueManager);
            }
        }

        /// <summary>
        /// Writes the evaluated text as its ValueType; empty text of a non-string type is null.
        /// </summary>
        private JToken Convert(RequestValue value, IValueManager valueManager)
        {
            var text = value.Evaluate(_context, valueManager);
            // An empty Number, Boolean or Json value becomes null instead of failing to parse,
            // while an empty String stays "".
            if (value.ValueType != ValueType.String && string.IsNullOrEmpty(text))
            {
                return JValue.CreateNull();
            }
            switch (value.ValueType)
            {
                case ValueType.Number:
                    // "42" becomes the integer 42 and "4.2" the decimal 4.2; text that is neither
                    // throws, as does non-boolean text for Boolean and invalid JSON for Json.
                    return long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var integer)
                        ? new JValue(integer) : new JValue(decimal.Parse(text, CultureInfo.InvariantCulture));
                case ValueType.Boolean:
                    return new JValue(bool.Parse(text));
                case ValueType.Null:
                    return JValue.CreateNull();
                case ValueType.Json:
                    return JToken.Parse(text);
                default:
                    return new JValue(text);
            }
        }
    }
}
