/*
 * Contract to check for a named method and run it with argument values.
 */
using System.Collections.Generic;

namespace SolbeTor
{
    public interface ICustomScript
    {
        bool HasMethod(string methodName);
        object Execute(string methodName, IEnumerable<object> argValues);
    }
}
