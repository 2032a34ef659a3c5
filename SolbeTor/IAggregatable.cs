/*
 * Exposes a sequence of untyped values through a single get-only Values property.
 */
using System.Collections;
using System.Collections.Generic;

namespace SolbeTor
{
    public interface IAggregatable
    {
        IEnumerable<object> Values { get; }
    }
}
