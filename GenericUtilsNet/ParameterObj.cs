using TCX.Configuration;

namespace GenericUtilsNet
{
    /// <summary>
    /// One entry of the parameter catalogue: storage key, readable description, value type and default.
    /// </summary>
    public sealed class ParameterObj
    {
        public ParameterObj(string name, string description, ParameterType paramType, object defaultValue)
        {
            Name = name;
            Description = description;
            ParamType = paramType;
            DefaultValue = defaultValue;
        }

        public string Name { get; }
        public string Description { get; }
        public ParameterType ParamType { get; }
        public object DefaultValue { get; }
    }
}
