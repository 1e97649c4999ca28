/*
 * Holds a JSON object's members in insertion order, duplicate keys included, and answers lookups
 * by a linear scan that compares keys ordinally and case-sensitively.
 */
using System.Collections.Generic;

namespace OpenFieldService.Plugins.Common
{
    /// <summary>The members of a JSON object as an ordered list of key/value pairs.
    /// A lookup by key returns the last value stored under that key.</summary>
    public sealed class JsonObject
    {
        private readonly List<KeyValuePair<string, object>> _items = new List<KeyValuePair<string, object>>();

        public IEnumerable<KeyValuePair<string, object>> Items
        {
            get { return _items; }
        }

        /// <summary>
        /// Never replaces a member: adding a key twice keeps both pairs, and Items yields both.
        /// </summary>
        public void Add(string key, object value)
        {
            _items.Add(new KeyValuePair<string, object>(key, value));
        }

        public bool Has(string key)
        {
            return _items.Exists(i => i.Key == key);
        }

        public object this[string key]
        {
            get
            {
                // Scans from the end so the most recently added pair wins; a missing key gives
                // null, as does a key stored with a null value.
                for (var i = _items.Count - 1; i >= 0; i--)
                {
                    if (_items[i].Key == key) return _items[i].Value;
                }
                return null;
            }
        }

        public string Text(string key)
        {
            return this[key] as string;
        }

        /// <summary>
        /// The as cast gives null when the key is missing or its value is not a List&lt;object&gt;.
        /// </summary>
        public List<object> Array(string key)
        {
            return this[key] as List<object>;
        }
    }
}
