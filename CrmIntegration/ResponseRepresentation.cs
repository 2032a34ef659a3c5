using System.Collections.Generic;

namespace CrmIntegration
{
    /// <summary>
    /// A parsed response: a leaf value, an object with named properties, or an array of children.
    /// </summary>
    public class ResponseRepresentation
    {
        private ResponseRepresentation()
        {
        }

        /// <summary>
        /// The leaf value; null for objects and arrays.
        /// </summary>
        public object Value { get; private set; }

        /// <summary>
        /// The properties of an object, with the comparer they were built with; null otherwise.
        /// </summary>
        public Dictionary<string, ResponseRepresentation> Properties { get; private set; }

        /// <summary>
        /// The items of an array; null otherwise.
        /// </summary>
        public List<ResponseRepresentation> Childs { get; private set; }

        public static ResponseRepresentation AsValue(object value) => new ResponseRepresentation { Value = value };

        public static ResponseRepresentation AsArray(List<ResponseRepresentation> items) => new ResponseRepresentation { Childs = items };

        public static ResponseRepresentation AsProperties(Dictionary<string, ResponseRepresentation> properties) =>
            new ResponseRepresentation { Properties = properties };
    }
}
