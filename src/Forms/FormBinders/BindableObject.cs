/*
 * Wraps one value with the name and dot-separated path under which it is posted and watched, so
 * renderers can serialize it and binders can find it again. The constructor turns a null path into
 * an empty one and a null store into a new MappingStore, so ParsedPath and MappingStore are never
 * null afterwards.
 */
using System.Collections.Generic;
using System.Linq;

namespace Forms.FormBinders
{
    public class BindableObject<T> : IBindable<T>
    {
        public BindableObject(T value, string fullPath, MappingStore mappingStore, string name, bool isVisible)
        {
            Value = value;
            ParsedPath = fullPath ?? string.Empty;
            MappingStore = mappingStore ?? new MappingStore();
            Name = name;
            IsVisible = isVisible;
        }

        public T Value { get; private set; }
        public string Name { get; private set; }
        public bool IsModel { get; set; }
        public bool IsVisible { get; private set; }
        public string ParsedPath { get; private set; }
        public MappingStore MappingStore { get; private set; }
        public T Current { get { return Value; } }
        public object Unwrapped { get { return Value; } }
        /// <summary>
        /// Example: path order.Customer gives change:order.Customer, so bindables at different
        /// paths raise different events.
        /// </summary>
        public string OnChangeEvent { get { return "change:" + ParsedPath; } }
        /// <summary>
        /// Example: order.Customer yields order and Customer; an empty path yields nothing, because
        /// the split's single empty piece is dropped.
        /// </summary>
        public IEnumerable<string> RelatedPaths { get { return ParsedPath.Split('.').Where(p => p != string.Empty); } }

        public void SetPaths(IEnumerable<string> paths)
        {
            // Example: parents ["order"] with Name Customer give order.Customer; no parents give
            // just the name.
            ParsedPath = string.Join(".", paths.Concat(new[] { Name }));
        }

        public static implicit operator T(BindableObject<T> bindable)
        {
            // Converting a null bindable throws NullReferenceException.
            return bindable.Value;
        }
    }
}
