/*
 * Supplies the processor for the CRM template whose XML file path is the phone-system parameter
 * CRM_TEMPLATE. Each read of Default checks that parameter under a lock. When the path differs
 * from the cached one, it deserializes and trims the template through Load. It then sets the
 * phonebook priority on the cached wrapper. PbxOptionsStorage maps template option reads and
 * writes, and the phone-book minimum match, onto phone-system parameters.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using LoggerNet;
using TCX.Configuration;

namespace CrmIntegration
{
    /// <summary>
    /// The processor of the template named by the phone-system parameter CRM_TEMPLATE (an XML file path).
    /// Default is null while the parameter is unset or the file cannot be loaded; a new path is loaded on
    /// the next access.
    /// </summary>
    internal class CrmProcessorFactory : ICrmProcessorFactory
    {
        private readonly Func<CrmIntegrationTemplate, IOptionsStorage, CrmProcessor> _createProcessor;
        private readonly IOptionsStorage _optionsStorage;
        private string _path;
        /// <summary>
        /// Null both when no path is set and when loading the current path failed; a failure stays
        /// cached until the parameter changes, so the same path is not read again.
        /// </summary>
        private ICrmProcessorWrapper _default;

        public CrmProcessorFactory(Func<CrmIntegrationTemplate, IOptionsStorage, CrmProcessor> createProcessor, IOptionsStorage optionsStorage)
        {
            _createProcessor = createProcessor;
            _optionsStorage = optionsStorage;
        }

        public ICrmProcessorWrapper Default
        {
            get
            {
                // The lock makes comparing and loading _path and _default one step, so concurrent
                // readers of a new path load it only once.
                lock (this)
                {
                    var path = PhoneSystem.Root.GetParameterValue("CRM_TEMPLATE");
                    if (string.IsNullOrEmpty(path))
                    {
                        _path = null;
                        _default = null;
                        return null;
                    }
                    if (path != _path)
                    {
                        _path = path;
                        _default = Load(path);
                    }
                    if (_default != null)
                    {
                        // An unset or unknown value fails TryParse and leaves priority at its
                        // default, AlwaysQuery; it is applied on every read, so a parameter change
                        // needs no reload.
                        Enum.TryParse<CrmPhonebookPriority>(PhoneSystem.Root.GetParameterValue("CRM_PHONEBOOK_PRIORITY"), out var priority);
                        _default.Configuration.PhonebookPriorityOptions = priority;
                    }
                    return _default;
                }
            }
        }

        private ICrmProcessorWrapper Load(string path)
        {
            try
            {
                CrmIntegrationTemplate template;
                using (var file = File.OpenRead(path))
                {
                    template = (CrmIntegrationTemplate)new XmlSerializer(typeof(CrmIntegrationTemplate)).Deserialize(file);
                }
                // Element text keeps the XML's line breaks and indentation; paths are used trimmed.
                foreach (var scenario in template.Scenarios)
                {
                    // Collects the rules of every rule group and every variable filter, reading
                    // null arrays as empty, so each matching rule's path gets trimmed.
                    foreach (var rule in (scenario.RuleGroups ?? Array.Empty<MatchingRuleGroup>()).SelectMany(g => g.Rules ?? Array.Empty<MatchingRule>())
                        .Concat((scenario.Variables ?? Array.Empty<ScenarioVariable>()).SelectMany(v => v.Filter ?? Array.Empty<MatchingRule>())))
                    {
                        rule.Path = rule.Path?.Trim();
                    }
                    foreach (var variable in scenario.Variables ?? Array.Empty<ScenarioVariable>())
                    {
                        variable.PathInternal = variable.PathInternal?.Trim();
                        variable.PathAttribute = variable.PathAttribute?.Trim();
                    }
                }
                Log.Info("CRM: template '{0}' loaded from {1}", template.Name, path);
                // Each successful load calls _createProcessor for a new processor, and the wrapper
                // starts with a fresh CrmConfiguration.
                return new Wrapper(_createProcessor(template, _optionsStorage), template);
            }
            catch (Exception e)
            {
                // Any failure, such as a missing file, invalid XML or a null Scenarios array, is
                // logged with the path and gives a null wrapper instead of throwing.
                Log.Error("CRM: cannot load the template {0} (CRM_TEMPLATE): {1}", path, e.ToString());
                return null;
            }
        }

        private class Wrapper : ICrmProcessorWrapper
        {
            public Wrapper(ICrmProcessor processor, CrmIntegrationTemplate template)
            {
                Processor = processor;
                Template = template;
            }

            public ICrmProcessor Processor { get; }
            public CrmIntegrationTemplate Template { get; }
            public CrmConfiguration Configuration { get; } = new CrmConfiguration();
        }
    }

    /// <summary>
    /// The values of the template parameters are the phone-system parameters of the same names; an unset
    /// one gives null, so the template's Default applies.
    /// </summary>
    internal class PbxOptionsStorage : IOptionsStorage
    {
        public PbxOptions PbxOptions
        {
            get
            {
                // An unset or non-numeric PHONEBOOK_MIN_MATCH gives MaxCompareLength 0; a new
                // PbxOptions is built on each read.
                int.TryParse(PhoneSystem.Root.GetParameterValue("PHONEBOOK_MIN_MATCH"), out var minMatch);
                return new PbxOptions { MaxCompareLength = minMatch };
            }
        }

        public object GetValue(string name)
        {
            return PhoneSystem.Root.GetParameterValue(name);
        }

        public void SetValue(string name, string value)
        {
            PhoneSystem.Root.SetParameter(name, value);
        }
    }
}
