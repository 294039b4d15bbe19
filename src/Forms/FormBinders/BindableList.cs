using System;
using System.Collections.Generic;
using System.Linq;

namespace Forms.FormBinders
{
    /// <summary>
    /// A bound list is a List&lt;T&gt; itself, so it can be handed to anything that takes a list
    /// or one of its interfaces. Its current item is the one that child bindables are taken from.
    /// </summary>
    public class BindableList<T> : List<T>, IBindable<T>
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
