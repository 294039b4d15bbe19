using System;
using System.Collections.Generic;
using System.Linq;

namespace Forms.FormBinders
{
    /// <summary>
    /// A bound list is a List&lt;T&gt; itself, so it can be handed to anything that takes a list
    /// or one of its interfaces, and an ISet&lt;T&gt; over the same items for set-typed members.
    /// Its current item is the one that child bindables are taken from.
    /// </summary>
    public class BindableList<T> : List<T>, IBindable<T>, ISet<T>
    {
        public BindableList(IEnumerable<T> values, string fullPath, MappingStore mappingStore, string name, bool isVisible)
            : base(values ?? Enumerable.Empty<T>())
        {
            ParsedPath = fullPath ?? string.Empty;
            MappingStore = mappingStore ?? new MappingStore();
            Name = name;
            IsVisible = isVisible;
        }

        public string Name { get; private set; }
        public bool IsModel { get; set; }
        public bool IsVisible { get; private set; }
        public string ParsedPath { get; private set; }
        public MappingStore MappingStore { get; private set; }
        public T Current { get; private set; }
        public object Unwrapped { get { return this.ToList(); } }
        public string OnChangeEvent { get { return "change:" + ParsedPath; } }
        public IEnumerable<string> RelatedPaths { get { return ParsedPath.Split('.').Where(p => p != string.Empty); } }

        public void SetPaths(IEnumerable<string> paths)
        {
            ParsedPath = string.Join(".", paths.Concat(new[] { Name }));
        }

        /// <summary>
        /// Makes the item current until the result is disposed; the previous one is current again
        /// after that.
        /// </summary>
        public IDisposable WithCurrentItem(T item)
        {
            var previous = Current;
            Current = item;
            return new CurrentItemScope(() => Current = previous);
        }

        /// <summary>
        /// The set's Add: an item already in the list is not added again.
        /// </summary>
        bool ISet<T>.Add(T item)
        {
            if (Contains(item))
                return false;
            Add(item);
            return true;
        }

        public void UnionWith(IEnumerable<T> other)
        {
            foreach (var item in other.ToList())
                ((ISet<T>)this).Add(item);
        }

        public void IntersectWith(IEnumerable<T> other)
        {
            var set = new HashSet<T>(other);
            RemoveAll(item => !set.Contains(item));
        }

        public void ExceptWith(IEnumerable<T> other)
        {
            var set = new HashSet<T>(other);
            RemoveAll(set.Contains);
        }

        public void SymmetricExceptWith(IEnumerable<T> other)
        {
            var set = new HashSet<T>(other);
            var added = set.Where(item => !Contains(item)).ToList();
            RemoveAll(set.Contains);
            AddRange(added);
        }

        public bool IsSubsetOf(IEnumerable<T> other) { return new HashSet<T>(this).IsSubsetOf(other); }
        public bool IsProperSubsetOf(IEnumerable<T> other) { return new HashSet<T>(this).IsProperSubsetOf(other); }
        public bool IsSupersetOf(IEnumerable<T> other) { return new HashSet<T>(this).IsSupersetOf(other); }
        public bool IsProperSupersetOf(IEnumerable<T> other) { return new HashSet<T>(this).IsProperSupersetOf(other); }
        public bool Overlaps(IEnumerable<T> other) { return new HashSet<T>(this).Overlaps(other); }
        public bool SetEquals(IEnumerable<T> other) { return new HashSet<T>(this).SetEquals(other); }

        private class CurrentItemScope : IDisposable
        {
            private readonly Action _restore;

            public CurrentItemScope(Action restore)
            {
                _restore = restore;
            }

            public void Dispose()
            {
                _restore();
            }
        }
    }
}
