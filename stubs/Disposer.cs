// Stand-in for the phone system's API: a list of read objects that disposes them together.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace TCX.Configuration
{
    public sealed class Disposer<T> : IEnumerable<T>, IDisposable
    {
        readonly List<T> _items;
        internal Disposer(IEnumerable<T> items) { _items = items.ToList(); }

        /// <summary>Takes the first (matching) item out and disposes the rest.</summary>
        public T ExtractFirstOrDefault(Func<T, bool> predicate = null)
        {
            var index = _items.FindIndex(x => predicate == null || predicate(x));
            var result = index < 0 ? default : _items[index];
            if (index >= 0)
                _items.RemoveAt(index);
            Dispose();
            return result;
        }

        public void Dispose()
        {
            foreach (var item in _items)
                (item as IDisposable)?.Dispose();
            _items.Clear();
        }

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public static class DisposerExtensions
    {
        public static Disposer<T> GetDisposer<T>(this IEnumerable<T> items, Func<T, bool> filter = null) =>
            new Disposer<T>(filter == null ? items : items.Where(filter));
    }
}
