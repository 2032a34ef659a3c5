/*
 * Supplies values from the options storage to expression evaluation, with "MaxLength" mapped to
 * the PBX compare-length option.
 */
using SolbeTor;

namespace CrmIntegration
{
    class OptionsValueProvider : IValueProvider
    {
        readonly IOptionsStorage _optionsStorage;

        public OptionsValueProvider(IOptionsStorage optionsStorage)
        {
            _optionsStorage = optionsStorage;
        }

        public bool TryGetValue(string path, out object value)
        {
            if (path == "MaxLength")
            {
                value = _optionsStorage.PbxOptions.MaxCompareLength;
                return true;
            }

            value = _optionsStorage.GetValue(path);
            // A null from storage is reported as not found.
            return value != null;
        }
    }
}
