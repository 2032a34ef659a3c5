/*
 * Builds contact search results from scenario outputs. Each ProcessFinalResult call turns one
 * scenario into one CrmSearchResult and appends it to the list that Result exposes. Every output
 * value is run through the context's expression evaluator one or more times. The value is then
 * stored raw under its output type name and, when that name parses to an OutputType, copied into
 * the matching typed field. Phone, fax and pager values are kept only if they pass a character
 * check. ProcessValueManager returns the value manager combined with a variables provider.
 */
using GenericUtilsNet.ExtensionMethods;
using LoggerNet;
using System;
using System.Collections.Generic;
using SolbeTor;
using static GenericUtilsNet.ExtensionMethods.IEnumerableExtension;

namespace CrmIntegration
{
    internal class SearchNumberScenarioProcessor : ScenarioProcessorBase
    {
        /// <summary>
        /// Gains one entry per ProcessFinalResult call and is never cleared here, so results from
        /// repeated calls build up in call order.
        /// </summary>
        private readonly List<CrmSearchResult> _result;

        /// <summary>
        /// All dependencies go straight to the base class; this class adds only the result list.
        /// </summary>
        public SearchNumberScenarioProcessor(ProcessingContext context, IHttpClientProvider httpClientProvider, ISQLClientFactory sqlClientFactory, INoSQLClientFactory noSqlClientFactory, IValueManager valueManager) : base(context, httpClientProvider, sqlClientFactory, noSqlClientFactory, valueManager)
        {
            _result = new List<CrmSearchResult>();
        }

        /// <summary>
        /// Returns the live list, not a copy, so callers see later additions and can also change
        /// its contents.
        /// </summary>
        public List<CrmSearchResult> Result => _result;

        protected override void ProcessFinalResult(ProtocolScenario scenario, IValueManager valueManager)
        {
            var result = new CrmSearchResult();
            // A null scenario, null Outputs or null Items gives an empty loop, and an empty
            // CrmSearchResult is still added below.
            foreach (var output in scenario?.Outputs?.Items ?? (Array.Empty<ScenarioOutput>()))
            {
                var value = output.Value;
                // A Passes value of zero or less still means one evaluation pass. With Passes 3,
                // the value is evaluated three times, each pass taking the previous result as
                // input, so an expression that yields another expression is resolved further.
                var count = output.Passes > 0 ? output.Passes : 1;
                // The post-decrement tests the old value: for count 3 the tests see 3, 2, 1 and
                // then 0, giving exactly three iterations.
                while (count-- > 0)
                {
                    value = _context.ExpressionEvaluator.ParseExpression(value, false, valueManager);
                }
                // Every output is recorded here, including type names that are not in OutputType.
                // A later output with the same type name overwrites an earlier one.
                result.UnparsedOutputs[output.OutputType] = value;
                // Names that do not parse get no typed field and appear only in UnparsedOutputs.
                // Enum.TryParse also accepts numeric strings, so a type name such as "3" maps to
                // the enum member with that value.
                if (Enum.TryParse<OutputType>(output.OutputType, out var outputType))
                {
                    switch (outputType)
                    {
                        case OutputType.FirstName:
                            result.FirstName = value;
                            break;
                        case OutputType.LastName:
                            result.LastName = value;
                            break;
                        case OutputType.CompanyName:
                            result.CompanyName = value;
                            break;
                        case OutputType.ContactUrl:
                            result.ContactUrl = value;
                            break;
                        case OutputType.PhotoUrl:
                            result.PhotoUrl = value;
                            break;
                        case OutputType.PhoneBusiness:
                            // On failure, the break leaves the switch without assigning, so the
                            // field keeps whatever value it already held. The same pattern repeats
                            // for each phone, fax and pager case below.
                            if (!value.TelephoneContainsValidChars())
                            {
                                Log.Debug(string.Format("Result returned includes invalid {0} field : '{1}'. {2} is set to blank.", OutputType.PhoneBusiness, value, OutputType.PhoneBusiness));
                                break;
                            }
                            result.PhoneBusiness = value;
                            break;
                        case OutputType.PhoneBusiness2:
                            if (!value.TelephoneContainsValidChars())
                            {
                                Log.Debug(string.Format("Result returned includes invalid {0} field : '{1}'. {2} is set to blank.", OutputType.PhoneBusiness2, value, OutputType.PhoneBusiness2));
                                break;
                            }
                            result.PhoneBusiness2 = value;
                            break;
                        case OutputType.PhoneHome:
                            if (!value.TelephoneContainsValidChars())
                            {
                                Log.Debug(string.Format("Result returned includes invalid {0} field : '{1}'. {2} is set to blank.", OutputType.PhoneHome, value, OutputType.PhoneHome));
                                break;
                            }
                            result.PhoneHome = value;
                            break;
                        case OutputType.PhoneHome2:
                            if (!value.TelephoneContainsValidChars())
                            {
                                Log.Debug(string.Format("Result returned includes invalid {0} field : '{1}'. {2} is set to blank.", OutputType.PhoneHome2, value, OutputType.PhoneHome2));
                                break;
                            }
                            result.PhoneHome2 = value;
                            break;
                        case OutputType.PhoneMobile:
                            if (!value.TelephoneContainsValidChars())
                            {
                                Log.Debug(string.Format("Result returned includes invalid {0} field : '{1}'. {2} is set to blank.", OutputType.PhoneMobile, value, OutputType.PhoneMobile));
                                break;
                            }
                            result.PhoneMobile = value;
                            break;
                        case OutputType.PhoneMobile2:
                            if (!value.TelephoneContainsValidChars())
                            {
                                Log.Debug(string.Format("Result returned includes invalid {0} field : '{1}'. {2} is set to blank.", OutputType.PhoneMobile2, value, OutputType.PhoneMobile2));
                                break;
                            }
                            result.PhoneMobile2 = value;
                            break;
                        case OutputType.PhoneOther:
                            if (!value.TelephoneContainsValidChars())
                            {
                                Log.Debug(string.Format("Result returned includes invalid {0} field : '{1}'. {2} is set to blank.", OutputType.PhoneOther, value, OutputType.PhoneOther));
                                break;
                            }
                            result.PhoneOther = value;
                            break;
                        case OutputType.FaxBusiness:
                            if (!value.TelephoneContainsValidChars())
                            {
                                Log.Debug(string.Format("Result returned includes invalid {0} field : '{1}'. {2} is set to blank.", OutputType.FaxBusiness, value, OutputType.FaxBusiness));
                                break;
                            }
                            result.FaxBusiness = value;
                            break;
                        case OutputType.FaxHome:
                            if (!value.TelephoneContainsValidChars())
                            {
                                Log.Debug(string.Format("Result returned includes invalid {0} field : '{1}'. {2} is set to blank.", OutputType.FaxHome, value, OutputType.FaxHome));
                                break;
                            }
                            result.FaxHome = value;
                            break;
                        case OutputType.Pager:
                            if (!value.TelephoneContainsValidChars())
                            {
                                Log.Debug(string.Format("Result returned includes invalid {0} field : '{1}'. {2} is set to blank.", OutputType.Pager, value, OutputType.Pager));
                                break;
                            }
                            result.Pager = value;
                            break;
                        case OutputType.Email:
                            result.Email = value;
                            break;
                        // EntityId is prepended and EntityType is appended after a "|", so the
                        // result does not depend on which output comes first.
                        case OutputType.EntityId:
                            // Example: with EntityId "42" first, ContactRawData becomes "42", and
                            // a later EntityType "Contact" makes it "42|Contact". With the type
                            // first, it is "|Contact" and then "42|Contact".
                            result.ContactRawData = string.IsNullOrEmpty(result.ContactRawData) ? value : value + result.ContactRawData;
                            break;
                        case OutputType.EntityType:
                            // A second EntityType output adds another "|" segment rather than
                            // replacing the first one.
                            result.ContactRawData = string.IsNullOrEmpty(result.ContactRawData) ? "|" + value : result.ContactRawData + "|" + value;
                            break;
                    }
                }
            }

            // The result is added even when no typed field was set, so the list holds one entry
            // per processed scenario.
            _result.Add(result);
        }

        protected override IValueManager ProcessValueManager(IValueManager valueManager, VariablesProvider valueProvider)
        {
            // Hands back whatever With produces for this provider, instead of the manager that was
            // passed in.
            return valueManager.With(valueProvider);
        }
    }
}
