/*
 * Keeps one stack of case-insensitive dictionaries. Reads walk the stack from the top, while
 * writes, removals and Clear touch only the top. The whole-collection members build a fresh
 * flattened copy on each call. The constructor pushes the first scope so the context is usable at
 * once, and each Push needs a matching Pop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Forms.FormBinders
{
    /// <summary>
    /// The bindables of one request by name, in nested scopes. Add writes into the innermost
    /// scope, lookups see the innermost entry of a name first, and Pop drops the innermost scope
    /// with what was added to it. Names are compared without regard to case, since the binder
    /// registers lower-cased keys and views look them up by member name.
    /// </summary>
    public class BindingContext : IDictionary<string, IBindable>
    {
        /// <summary>
        /// Stack enumeration starts at the most recently pushed scope, which is what lets
        /// TryGetValue return the innermost entry of a name first.
        /// </summary>
        private readonly Stack<Dictionary<string, IBindable>> _scopes = new Stack<Dictionary<string, IBindable>>();

        public BindingContext()
        {
            Push();
        }

        public void Push()
        {
            _scopes.Push(new Dictionary<string, IBindable>(StringComparer.OrdinalIgnoreCase));
        }

        public void Pop()
        {
            // Popping the constructor's own scope leaves the stack empty, and any later write
            // through Peek then throws InvalidOperationException.
            _scopes.Pop();
        }

        private Dictionary<string, IBindable> merged
        {
            get
            {
                var result = new Dictionary<string, IBindable>(StringComparer.OrdinalIgnoreCase);
                // Reversing visits the outermost scope first, so an inner entry overwrites an
                // outer one with the same name. Example: outer model and inner Model flatten to
                // one entry holding the inner value. Because the copy is rebuilt each time, Keys,
                // Values and Count each cost a full copy and do not follow later changes.
                foreach (var entry in _scopes.Reverse().SelectMany(scope => scope))
                    result[entry.Key] = entry.Value;
                return result;
            }
        }

        public IBindable this[string key]
        {
            get
            {
                IBindable value;
                if (!TryGetValue(key, out value))
                    throw new KeyNotFoundException(key);
                return value;
            }
            // Writes only to the innermost scope, so it shadows an outer entry of the same name
            // rather than replacing it.
            set { _scopes.Peek()[key] = value; }
        }

        public bool TryGetValue(string key, out IBindable value)
        {
            foreach (var scope in _scopes)
                if (scope.TryGetValue(key, out value))
                    return true;
            value = null;
            return false;
        }

        public bool ContainsKey(string key)
        {
            IBindable value;
            return TryGetValue(key, out value);
        }

        public void Add(string key, IBindable value)
        {
            // Throws ArgumentException when the innermost scope already holds the name in any
            // casing, even though an outer scope may hold it freely.
            _scopes.Peek().Add(key, value);
        }

        public bool Remove(string key)
        {
            // Entries in outer scopes stay, so a later lookup can still find an outer value for
            // the same name.
            return _scopes.Peek().Remove(key);
        }

        public ICollection<string> Keys { get { return merged.Keys; } }
        public ICollection<IBindable> Values { get { return merged.Values; } }
        public int Count { get { return merged.Count; } }
        public bool IsReadOnly { get { return false; } }

        public void Add(KeyValuePair<string, IBindable> item)
        {
            Add(item.Key, item.Value);
        }

        public void Clear()
        {
            _scopes.Peek().Clear();
        }

        public bool Contains(KeyValuePair<string, IBindable> item)
        {
            return merged.Contains(item);
        }

        public void CopyTo(KeyValuePair<string, IBindable>[] array, int arrayIndex)
        {
            ((ICollection<KeyValuePair<string, IBindable>>)merged).CopyTo(array, arrayIndex);
        }

        public bool Remove(KeyValuePair<string, IBindable> item)
        {
            return ((ICollection<KeyValuePair<string, IBindable>>)_scopes.Peek()).Remove(item);
        }

        public IEnumerator<KeyValuePair<string, IBindable>> GetEnumerator()
        {
            return merged.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
