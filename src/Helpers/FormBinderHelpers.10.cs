using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Mvc;
using Forms.FormBinders;

namespace Forms.Mvc.Helpers
{
    public static partial class FormBinderHelpers
    {

        /// <summary>
        /// Returns the bound list for a HashSet property of the list's items. Unlike the overloads
        /// below, this one extends a helper whose model is IReadOnlyCollection&lt;T&gt;, not
        /// IReadOnlyList&lt;T&gt;. The compiler picks the overload from the property's declared
        /// type, so a HashSet&lt;P&gt; property lands here.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<IReadOnlyCollection<T>> htmlHelper, Expression<Func<T, HashSet<P>>> expression)
        {
            // The per-request path dictionary is read from HttpContext.Items, so every lookup in
            // this request sees the same entries.
            var dict = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;

            var localName = Forms.Reflection.ReflectionUtils.GetLocalPropertyName(expression);

            // The short name is tried before the full path, so an entry under the short name wins
            // even when a different entry exists under the full path. The stored value must
            // already be a BindableList<P>, or the cast throws InvalidCastException.
            if (dict.ContainsKey(localName)) return (BindableList<P>)dict[localName];

            var name = Forms.Reflection.ReflectionUtils.GetFullPropertyName(expression);
            if (dict.ContainsKey(name)) return (BindableList<P>)dict[name];

            // The model's own bound wrapper supplies the path prefix for the leftover-data key
            // below.
            var bindableModel = GetBindableForModel(htmlHelper);

            var bin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            // An empty ParsedPath means a top-level model, so the key is the bare name. For
            // example, ParsedPath "Orders" and name "Lines" give "Orders.Lines".
            string id = bindableModel.ParsedPath != string.Empty ? $"{bindableModel.ParsedPath}.{name}" : name;
            // When the leftover bin is missing from Items, the lookup falls through to view data
            // instead of failing.
            if (bin != null && bin.ContainsKey(id))
            {
                // The value is held as dynamic so the conversion to the declared return type is
                // chosen at run time. If no conversion exists, the runtime binder throws when the
                // method returns.
                dynamic model = bin[id];
                return model;
            }
            else
            {
                // View data keys are matched without regard to case. If two keys differ only by
                // case, the first one in the dictionary's enumeration order is used.
                var key = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localName.ToLower());

                // This throws with the short name as the message, so the failing property can be
                // identified.
                if (key == null)
                    throw new NullReferenceException(localName);

                dynamic model = htmlHelper.ViewData[key];


                return (BindableList<P>)model;
            }
        }
        /// <summary>
        /// Returns the bound wrapper for a single, non-collection property of the list's items. The
        /// lookup order is the same as in the list overloads: short name, full path, leftover
        /// posted data, then view data.
        /// </summary>
        public static BindableObject<P> GetBindableFor<T, P>(this HtmlHelper<IReadOnlyList<T>> htmlHelper, Expression<Func<T, P>> expression)
        {
            var dict = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;

            var localName = Forms.Reflection.ReflectionUtils.GetLocalPropertyName(expression);

            // Entries found by name must already be BindableObject<P>, or the cast throws
            // InvalidCastException.
            if (dict.ContainsKey(localName)) return (BindableObject<P>)dict[localName];

            var name = Forms.Reflection.ReflectionUtils.GetFullPropertyName(expression);
            if (dict.ContainsKey(name)) return (BindableObject<P>)dict[name];

            var bindableModel = GetBindableForModel(htmlHelper);

            var bin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            string id = bindableModel.ParsedPath != string.Empty ? $"{bindableModel.ParsedPath}.{name}" : name;
            if (bin != null && bin.ContainsKey(id))
            {
                dynamic model = bin[id];
                return model;
            }
            else
            {
                var key = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localName.ToLower());

                if (key == null)
                    throw new NullReferenceException(localName);

                dynamic model = htmlHelper.ViewData[key];


                return (BindableObject<P>)model;
            }
        }
        /// <summary>
        /// This is the overload for ICollection&lt;P&gt; properties. Apart from the expression
        /// type, its steps and rules match the HashSet overload.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<IReadOnlyList<T>> htmlHelper, Expression<Func<T, ICollection<P>>> expression)
        {
            var dict = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;

            var localName = Forms.Reflection.ReflectionUtils.GetLocalPropertyName(expression);

            if (dict.ContainsKey(localName)) return (BindableList<P>)dict[localName];

            var name = Forms.Reflection.ReflectionUtils.GetFullPropertyName(expression);
            if (dict.ContainsKey(name)) return (BindableList<P>)dict[name];

            var bindableModel = GetBindableForModel(htmlHelper);

            var bin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            string id = bindableModel.ParsedPath != string.Empty ? $"{bindableModel.ParsedPath}.{name}" : name;
            if (bin != null && bin.ContainsKey(id))
            {
                dynamic model = bin[id];
                return model;
            }
            else
            {
                var key = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localName.ToLower());

                if (key == null)
                    throw new NullReferenceException(localName);

                dynamic model = htmlHelper.ViewData[key];


                return (BindableList<P>)model;
            }
        }
        /// <summary>
        /// This is the overload for IEnumerable&lt;P&gt; properties. It is chosen when no more
        /// specific collection overload fits the property's declared type.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<IReadOnlyList<T>> htmlHelper, Expression<Func<T, IEnumerable<P>>> expression)
        {
            var dict = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;

            var localName = Forms.Reflection.ReflectionUtils.GetLocalPropertyName(expression);

            if (dict.ContainsKey(localName)) return (BindableList<P>)dict[localName];

            var name = Forms.Reflection.ReflectionUtils.GetFullPropertyName(expression);
            if (dict.ContainsKey(name)) return (BindableList<P>)dict[name];

            var bindableModel = GetBindableForModel(htmlHelper);

            var bin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            string id = bindableModel.ParsedPath != string.Empty ? $"{bindableModel.ParsedPath}.{name}" : name;
            if (bin != null && bin.ContainsKey(id))
            {
                dynamic model = bin[id];
                return model;
            }
            else
            {
                var key = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localName.ToLower());

                if (key == null)
                    throw new NullReferenceException(localName);

                dynamic model = htmlHelper.ViewData[key];


                return (BindableList<P>)model;
            }
        }
        /// <summary>
        /// This is the overload for ISet&lt;P&gt; properties, with the same four-step lookup.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<IReadOnlyList<T>> htmlHelper, Expression<Func<T, ISet<P>>> expression)
        {
            var dict = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;

            var localName = Forms.Reflection.ReflectionUtils.GetLocalPropertyName(expression);

            if (dict.ContainsKey(localName)) return (BindableList<P>)dict[localName];

            var name = Forms.Reflection.ReflectionUtils.GetFullPropertyName(expression);
            if (dict.ContainsKey(name)) return (BindableList<P>)dict[name];

            var bindableModel = GetBindableForModel(htmlHelper);

            var bin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            string id = bindableModel.ParsedPath != string.Empty ? $"{bindableModel.ParsedPath}.{name}" : name;
            if (bin != null && bin.ContainsKey(id))
            {
                dynamic model = bin[id];
                return model;
            }
            else
            {
                var key = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localName.ToLower());

                if (key == null)
                    throw new NullReferenceException(localName);

                dynamic model = htmlHelper.ViewData[key];


                return (BindableList<P>)model;
            }
        }

        /// <summary>
        /// This is the overload for IList&lt;P&gt; properties, with the same four-step lookup.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<IReadOnlyList<T>> htmlHelper, Expression<Func<T, IList<P>>> expression)
        {
            var dict = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;

            var localName = Forms.Reflection.ReflectionUtils.GetLocalPropertyName(expression);

            if (dict.ContainsKey(localName)) return (BindableList<P>)dict[localName];

            var name = Forms.Reflection.ReflectionUtils.GetFullPropertyName(expression);
            if (dict.ContainsKey(name)) return (BindableList<P>)dict[name];

            var bindableModel = GetBindableForModel(htmlHelper);

            var bin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            string id = bindableModel.ParsedPath != string.Empty ? $"{bindableModel.ParsedPath}.{name}" : name;
            if (bin != null && bin.ContainsKey(id))
            {
                dynamic model = bin[id];
                return model;
            }
            else
            {
                var key = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localName.ToLower());

                if (key == null)
                    throw new NullReferenceException(localName);

                dynamic model = htmlHelper.ViewData[key];


                return (BindableList<P>)model;
            }
        }
        /// <summary>
        /// This is the overload for List&lt;P&gt; properties. An exact match on List&lt;P&gt; is
        /// chosen over the interface overloads.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<IReadOnlyList<T>> htmlHelper, Expression<Func<T, List<P>>> expression)
        {
            var dict = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;

            var localName = Forms.Reflection.ReflectionUtils.GetLocalPropertyName(expression);

            if (dict.ContainsKey(localName)) return (BindableList<P>)dict[localName];

            var name = Forms.Reflection.ReflectionUtils.GetFullPropertyName(expression);
            if (dict.ContainsKey(name)) return (BindableList<P>)dict[name];

            var bindableModel = GetBindableForModel(htmlHelper);

            var bin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            string id = bindableModel.ParsedPath != string.Empty ? $"{bindableModel.ParsedPath}.{name}" : name;
            if (bin != null && bin.ContainsKey(id))
            {
                dynamic model = bin[id];
                return model;
            }
            else
            {
                var key = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localName.ToLower());

                if (key == null)
                    throw new NullReferenceException(localName);

                dynamic model = htmlHelper.ViewData[key];


                // An explicit cast is applied to view data values, so a stored value of another
                // type fails here rather than at the caller.
                return (BindableList<P>)model;
            }
        }
    }

}
