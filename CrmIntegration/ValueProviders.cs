using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using SolbeTor;

namespace CrmIntegration
{
    /// <summary>
    /// Named values set by the code or taken from a response; adding a name again replaces its value. Safe
    /// for concurrent use, since the authentication variables are shared by parallel requests.
    /// </summary>
    class VariablesProvider : IValueProvider
    {
        readonly ConcurrentDictionary<string, object> _variables = new ConcurrentDictionary<string, object>(StringComparer.Ordinal);

        public void AddVariable(string name, object value)
        {
            _variables[name] = value;
        }

        public void AddRange(VariablesProvider other)
        {
            foreach (var pair in other._variables)
            {
                _variables[pair.Key] = pair.Value;
            }
        }

        public bool TryGetValue(string path, out object value)
        {
            return _variables.TryGetValue(path, out value);
        }
    }

    /// <summary>
    /// The results found so far, for count(Results) and sum(Results) in a template.
    /// </summary>
    class SearchResults : IAggregatable
    {
        readonly List<CrmSearchResult> _results;

        public SearchResults(List<CrmSearchResult> results)
        {
            _results = results;
        }

        public IEnumerable<object> Values => _results;
    }

    /// <summary>
    /// Number, InteractionType and Results of a lookup by number.
    /// </summary>
    class NumberValueProvider : VariablesProvider
    {
        public NumberValueProvider(string number, InteractionTypes interactionType, List<CrmSearchResult> results)
        {
            AddVariable("Number", number);
            AddVariable("InteractionType", interactionType.ToString());
            AddVariable("Results", new SearchResults(results));
        }
    }

    /// <summary>
    /// Email and Results of a lookup by e-mail.
    /// </summary>
    class EmailValueProvider : VariablesProvider
    {
        public EmailValueProvider(string email, List<CrmSearchResult> results)
        {
            AddVariable("Email", email);
            AddVariable("Results", new SearchResults(results));
        }
    }

    /// <summary>
    /// The Default of each template parameter; a parameter without one is not found here.
    /// </summary>
    class TemplateDefaultsValueProvider : IValueProvider
    {
        readonly ProtocolParameter[] _parameters;

        public TemplateDefaultsValueProvider(ProtocolParameter[] parameters)
        {
            _parameters = parameters;
        }

        public bool TryGetValue(string path, out object value)
        {
            value = _parameters.FirstOrDefault(p => p.Name == path)?.Default;
            return value != null;
        }
    }

    /// <summary>
    /// Answers every name with "", so an unknown variable in a template is empty instead of an error.
    /// </summary>
    class DefaultEmptyValueProvider : IValueProvider
    {
        public bool TryGetValue(string path, out object value)
        {
            value = "";
            return true;
        }
    }
}
