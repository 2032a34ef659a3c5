/*
 * A custom script with no methods: HasMethod answers false for any name, and Execute always throws
 * NotSupportedException.
 */
using System;
using System.Collections.Generic;
using SolbeTor;

namespace CrmIntegration
{
    internal class IntegrationScript : ICustomScript
    {
        public bool HasMethod(string methodName)
        {
            return false;
        }

        public object Execute(string methodName, IEnumerable<object> argValues)
        {
            throw new NotSupportedException();
        }
    }
}
