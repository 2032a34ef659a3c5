/*
 * Bundles what evaluating one integration template needs: the template, options storage, a value
 * manager fed by four providers, the integration script and an expression evaluator built on them.
 * The auth variables provider can be carried into a context for another template, while everything
 * else is rebuilt. A debugger may be attached afterwards.
 */
using SolbeTor;

namespace CrmIntegration
{
    class ProcessingContext
    {
        readonly CrmIntegrationTemplate _template;
        readonly EscapedExpressionEvaluator _expressionEvaluator;
        readonly ValueManager _valueManager;
        readonly VariablesProvider _authVariablesProvider;
        readonly IntegrationScript _integrationScript;
        readonly IOptionsStorage _optionsStorage;
        ICrmProcessorDebugger _debugger;

        public ProcessingContext(CrmIntegrationTemplate template, IOptionsStorage optionsStorage)
            : this(template, optionsStorage, new VariablesProvider())
        { }

        ProcessingContext(CrmIntegrationTemplate template, IOptionsStorage optionsStorage, VariablesProvider authVariablesProvider)
        {
            _template = template;
            _optionsStorage = optionsStorage;
            _valueManager = new ValueManager();
            // Providers are added in this fixed order: empty defaults, template parameter
            // defaults, options storage, then auth variables.
            _valueManager.AddProvider(new DefaultEmptyValueProvider());
            _valueManager.AddProvider(new TemplateDefaultsValueProvider(template.Parameters));
            _valueManager.AddProvider(new OptionsValueProvider(_optionsStorage));
            _authVariablesProvider = authVariablesProvider;
            _valueManager.AddProvider(_authVariablesProvider);
            _integrationScript = new IntegrationScript();
            _expressionEvaluator = new EscapedExpressionEvaluator(_valueManager, _integrationScript);
        }

        public void AttachDebugger(ICrmProcessorDebugger debugger)
        {
            _debugger = debugger;
        }

        public ProcessingContext CreateKeepingAuth(CrmIntegrationTemplate template, IOptionsStorage optionsStorage)
        {
            // The same VariablesProvider instance is shared, so variables stored through one
            // context are seen by the other; the debugger is not carried over.
            return new ProcessingContext(template, optionsStorage, _authVariablesProvider);
        }

        public CrmIntegrationTemplate Template
        {
            get { return _template; }
        }

        public EscapedExpressionEvaluator ExpressionEvaluator
        {
            get { return _expressionEvaluator; }
        }

        public ValueManager ValueManager
        {
            get { return _valueManager; }
        }

        public VariablesProvider AuthVariablesProvider
        {
            get { return _authVariablesProvider; }
        }

        public IOptionsStorage OptionsStorage
        {
            get { return _optionsStorage; }
        }

        /// <summary>
        /// Null until AttachDebugger is called.
        /// </summary>
        public ICrmProcessorDebugger Debugger
        {
            get { return _debugger; }
        }
    }
}
