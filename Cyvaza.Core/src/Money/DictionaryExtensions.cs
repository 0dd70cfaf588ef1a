/*
 * A string-only lookup helper for this namespace: it returns the value stored under key, or null
 * when the key is absent.
 */
using System.Collections.Generic;

namespace Cyvaza.Core.Money
{
    internal static class DictionaryExtensions
    {
        public static string GetValueOrDefault(
                this IDictionary<string, string> table, string key)
        {
            string value;
            return table.TryGetValue(key, out value) ? value : null;
        }
    }
}
