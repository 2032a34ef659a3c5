/*
 * Resolves a path of names against an ordered list of providers. The first segment is asked of the
 * providers, newest first, and each later segment of the value reached so far, which must itself
 * be an IValueProvider. Any unresolved segment throws with the full dotted path. With builds a
 * separate manager holding the same providers plus one more in front.
 */
using System;
using System.Collections.Generic;

namespace SolbeTor
{
    public class ValueManager : IValueManager
    {
        private readonly List<IValueProvider> _valueProviders = new List<IValueProvider>();

        public void AddProvider(IValueProvider provider)
        {
            // Inserting at index zero makes the newest provider win: add A then B, and B is asked
            // first.
            _valueProviders.Insert(0, provider);
        }

        public void RemoveProvider(IValueProvider provider)
        {
            // List.Remove drops only the first matching entry, so a provider added twice stays
            // once.
            _valueProviders.Remove(provider);
        }

        /// <summary>
        /// Gets value by path from the first successful provider.
        /// </summary>
        /// <param name="path">Property path in chain.</param>
        public object GetByPath(params string[] path)
        {
            // An empty path skips the loop and returns null without throwing.
            object result = null;
            var atRoot = true;

            foreach (string pathItem in path)
            {
                bool found = false;
                // The first segment is looked up in the providers, each later one in the value
                // before it, even when that value is null.
                if (atRoot)
                {
                    result = ProcessFromRoot(pathItem, ref found);
                    atRoot = false;
                }
                else
                {
                    result = ProcessCurrent(result, pathItem, ref found);
                }

                if (!found)
                {
                    throw new Exception("Unknown expression: " + string.Join(".", path) + ". Part: " + pathItem + ".");
                }
            }

            return result;
        }

        private object ProcessFromRoot(string pathItem, ref bool found)
        {
            object result = null;
            foreach (var provider in _valueProviders)
            {
                // A failed provider's out value overwrites result, so breaking on success keeps
                // the matching value.
                if (provider.TryGetValue(pathItem, out result))
                {
                    found = true;
                    break;
                }
            }

            return result;
        }

        private static object ProcessCurrent(object currentObject, string pathItem, ref bool found)
        {
            // A null or non-provider value leaves found false, which makes GetByPath throw.
            var currentIProvider = currentObject as IValueProvider;
            if (currentIProvider != null)
            {
                if (currentIProvider.TryGetValue(pathItem, out var subItem))
                {
                    currentObject = subItem;
                    found = true;
                }
            }

            return currentObject;
        }

        public IValueManager With(IValueProvider provider)
        {
            var result = new ValueManager();
            // Copying the list lets either manager add or remove providers later without changing
            // the other's list.
            result._valueProviders.AddRange(_valueProviders);
            result.AddProvider(provider);
            return result;
        }
    }
}
