using System.Collections;
using System.Collections.Generic;

namespace Forms.ClientOptions
{
    /// <summary>
    /// Client options kept in the given items (a request's HttpContext.Items), so every JsOptions
    /// made over the same items adds to one store per scope.
    /// </summary>
    public class JsOptions
    {
        private readonly IDictionary _items;

        public JsOptions(IDictionary items)
        {
            _items = items;
        }

        /// <summary>
        /// With overwrite the value replaces what is under the key. Without it the value must be
        /// a dictionary, and its entries are merged into the dictionary already under the key.
        /// </summary>
        public void Add(string key, object value, JsOptionsScope scope, bool overwrite)
        {
            var options = getOptions(scope);
            if (overwrite || !options.ContainsKey(key))
                options[key] = value;
            else
            {
                var existing = (IDictionary<string, object>)options[key];
                foreach (var entry in (IDictionary<string, object>)value)
                    existing[entry.Key] = entry.Value;
            }
        }

        public IDictionary<string, object> GetGlobalOptions()
        {
            return getOptions(JsOptionsScope.Global);
        }

        public IDictionary<string, object> GetPageOptions()
        {
            return getOptions(JsOptionsScope.Local);
        }

        private IDictionary<string, object> getOptions(JsOptionsScope scope)
        {
            var itemKey = "_jsOptions" + scope;
            if (!_items.Contains(itemKey))
                _items[itemKey] = new Dictionary<string, object>();
            return (IDictionary<string, object>)_items[itemKey];
        }
    }
}
