using System;
using System.Collections.Generic;

namespace Forms.FormBinders
{
    /// <summary>
    /// The child bindables made over one model, by the value they were taken from and their full
    /// path, so every renderer that shares the store gets the same child bindable for the same
    /// member.
    /// </summary>
    public class MappingStore
    {
        private readonly Dictionary<Tuple<object, string>, IBindable> _bindables = new Dictionary<Tuple<object, string>, IBindable>();

        public IBindable GetOrAdd(object owner, string fullPath, Func<IBindable> create)
        {
            var key = Tuple.Create(owner, fullPath);
            IBindable bindable;
            if (!_bindables.TryGetValue(key, out bindable))
                _bindables.Add(key, bindable = create());
            return bindable;
        }
    }
}
