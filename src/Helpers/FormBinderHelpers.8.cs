using Forms.FormBinders;
using Forms.Reflection;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Mvc;
namespace Forms.Mvc.Helpers
{
    public static partial class FormBinderHelpers
    {
        /// <summary>
        /// Resolves the bound list behind a collection property of a set-typed view model, trying
        /// four sources in a fixed order: the request's bindable path dictionary by local name,
        /// then by full path, then the unused JSON bin keyed by the model's parsed path, then view
        /// data by name ignoring case. The sibling overloads repeat this order, so a change to one
        /// should be carried into all of them.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<ISet<T>> htmlHelper, Expression<Func<T, HashSet<P>>> expression)
        {
            // The path dictionary is read without a null check, so it must already be in
            // HttpContext.Items under this key before any view calls this helper; if it is
            // missing, the ContainsKey call below throws.
            var buffer = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var p = ReflectionUtils.GetLocalPropertyName(expression);
            // The short property name wins over the full path, so a short key registered for one
            // object also answers for any other property with the same final name.
            if (buffer.ContainsKey(p))
            {
                // The cast is unchecked, so a registered entry of a different bindable type throws
                // InvalidCastException here rather than falling through to the next source.
                return (BindableList<P>)buffer[p];
            }
            var path = ReflectionUtils.GetFullPropertyName(expression);
            if (buffer.ContainsKey(path))
            {
                return (BindableList<P>)buffer[path];
            }
            // The model's parsed path is needed only to build the key for the unused JSON bin, so
            // this lookup happens only once both path dictionary checks have missed.
            var model = GetBindableForModel<T>(htmlHelper);
            // Unlike the path dictionary, the unused bin may be absent, and a null bin just skips
            // this step.
            var cache = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            // An empty parsed path means the model sits at the root, so the key is the bare path;
            // otherwise the two are joined with a dot, giving for example "Order" + "." + "Lines"
            // = "Order.Lines".
            var id = model.ParsedPath != string.Empty ? model.ParsedPath + "." + path : path;
            if (cache != null && cache.ContainsKey(id))
            {
                // The JSON object goes back through a dynamic return, so converting it to the
                // declared return type is left to the runtime binder and any failure shows up only
                // at run time.
                dynamic jsonObject = cache[id];
                dynamic r = jsonObject;
                return r;
            }
            // The key match ignores case through ToLower, and when several view data keys differ
            // only in case, the first one in enumeration order is used.
            var viewModelKey = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == p.ToLower());
            // A missing key ends the lookup with the property name as the message, since no source
            // holds a value for it.
            if (viewModelKey == null) throw new NullReferenceException(p);
            var viewModelValue = htmlHelper.ViewData[viewModelKey];
            dynamic v = viewModelValue;
            // Going through dynamic allows a user-defined conversion on the stored value's runtime
            // type, where a plain cast from object would allow only a reference or unboxing
            // conversion.
            return (BindableList<P>)v;
        }

        /// <summary>
        /// Single-object variant: resolves the bound object behind a non-collection property of a
        /// HashSet-typed view model, using the same four-source order as the list overloads.
        /// </summary>
        public static BindableObject<P> GetBindableFor<T, P>(this HtmlHelper<HashSet<T>> htmlHelper, Expression<Func<T, P>> expression)
        {
            var buffer = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var p = ReflectionUtils.GetLocalPropertyName(expression);
            if (buffer.ContainsKey(p))
            {
                // A list that was registered under this name fails this cast, so list-typed
                // properties need the collection overloads, which the compiler prefers for
                // matching expression types.
                return (BindableObject<P>)buffer[p];
            }
            var path = ReflectionUtils.GetFullPropertyName(expression);
            if (buffer.ContainsKey(path))
            {
                return (BindableObject<P>)buffer[path];
            }
            var model = GetBindableForModel<T>(htmlHelper);
            var cache = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            var id = model.ParsedPath != string.Empty ? model.ParsedPath + "." + path : path;
            if (cache != null && cache.ContainsKey(id))
            {
                dynamic jsonObject = cache[id];
                dynamic r = jsonObject;
                return r;
            }
            var viewModelKey = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == p.ToLower());
            if (viewModelKey == null) throw new NullReferenceException(p);
            var viewModelValue = htmlHelper.ViewData[viewModelKey];
            dynamic v = viewModelValue;
            return (BindableObject<P>)v;
        }

        /// <summary>
        /// Overload for ICollection-typed properties; it returns the same bound list type as the
        /// other collection overloads, and only the static type of the expression decides which one
        /// is picked.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<HashSet<T>> htmlHelper, Expression<Func<T, ICollection<P>>> expression)
        {
            var buffer = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var p = ReflectionUtils.GetLocalPropertyName(expression);
            if (buffer.ContainsKey(p))
            {
                return (BindableList<P>)buffer[p];
            }
            var path = ReflectionUtils.GetFullPropertyName(expression);
            if (buffer.ContainsKey(path))
            {
                return (BindableList<P>)buffer[path];
            }
            var model = GetBindableForModel<T>(htmlHelper);
            var cache = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            var id = model.ParsedPath != string.Empty ? model.ParsedPath + "." + path : path;
            if (cache != null && cache.ContainsKey(id))
            {
                dynamic jsonObject = cache[id];
                dynamic r = jsonObject;
                return r;
            }
            var viewModelKey = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == p.ToLower());
            if (viewModelKey == null) throw new NullReferenceException(p);
            var viewModelValue = htmlHelper.ViewData[viewModelKey];
            dynamic v = viewModelValue;
            return (BindableList<P>)v;
        }

        /// <summary>
        /// Overload for IEnumerable-typed properties; it follows the same lookup and has the same
        /// failure modes.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<HashSet<T>> htmlHelper, Expression<Func<T, IEnumerable<P>>> expression)
        {
            var buffer = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var p = ReflectionUtils.GetLocalPropertyName(expression);
            if (buffer.ContainsKey(p))
            {
                return (BindableList<P>)buffer[p];
            }
            var path = ReflectionUtils.GetFullPropertyName(expression);
            if (buffer.ContainsKey(path))
            {
                return (BindableList<P>)buffer[path];
            }
            var model = GetBindableForModel<T>(htmlHelper);
            var cache = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            var id = model.ParsedPath != string.Empty ? model.ParsedPath + "." + path : path;
            if (cache != null && cache.ContainsKey(id))
            {
                dynamic jsonObject = cache[id];
                dynamic r = jsonObject;
                return r;
            }
            var viewModelKey = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == p.ToLower());
            if (viewModelKey == null) throw new NullReferenceException(p);
            var viewModelValue = htmlHelper.ViewData[viewModelKey];
            dynamic v = viewModelValue;
            return (BindableList<P>)v;
        }

        /// <summary>
        /// Overload for ISet-typed properties on a HashSet-typed model; the first overload covers
        /// list-typed HashSet properties on an ISet-typed model.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<HashSet<T>> htmlHelper, Expression<Func<T, ISet<P>>> expression)
        {
            var buffer = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var p = ReflectionUtils.GetLocalPropertyName(expression);
            if (buffer.ContainsKey(p))
            {
                return (BindableList<P>)buffer[p];
            }
            var path = ReflectionUtils.GetFullPropertyName(expression);
            if (buffer.ContainsKey(path))
            {
                return (BindableList<P>)buffer[path];
            }
            var model = GetBindableForModel<T>(htmlHelper);
            var cache = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            var id = model.ParsedPath != string.Empty ? model.ParsedPath + "." + path : path;
            if (cache != null && cache.ContainsKey(id))
            {
                dynamic jsonObject = cache[id];
                dynamic r = jsonObject;
                return r;
            }
            var viewModelKey = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == p.ToLower());
            if (viewModelKey == null) throw new NullReferenceException(p);
            var viewModelValue = htmlHelper.ViewData[viewModelKey];
            dynamic v = viewModelValue;
            return (BindableList<P>)v;
        }

        /// <summary>
        /// Overload for IList-typed properties.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<HashSet<T>> htmlHelper, Expression<Func<T, IList<P>>> expression)
        {
            var buffer = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var p = ReflectionUtils.GetLocalPropertyName(expression);
            if (buffer.ContainsKey(p))
            {
                return (BindableList<P>)buffer[p];
            }
            var path = ReflectionUtils.GetFullPropertyName(expression);
            if (buffer.ContainsKey(path))
            {
                return (BindableList<P>)buffer[path];
            }
            var model = GetBindableForModel<T>(htmlHelper);
            var cache = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            var id = model.ParsedPath != string.Empty ? model.ParsedPath + "." + path : path;
            if (cache != null && cache.ContainsKey(id))
            {
                dynamic jsonObject = cache[id];
                dynamic r = jsonObject;
                return r;
            }
            var viewModelKey = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == p.ToLower());
            if (viewModelKey == null) throw new NullReferenceException(p);
            var viewModelValue = htmlHelper.ViewData[viewModelKey];
            dynamic v = viewModelValue;
            return (BindableList<P>)v;
        }

        /// <summary>
        /// Overload for List-typed properties; the concrete List type is stated explicitly so that
        /// the compiler does not see an ambiguity between the interface overloads.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<HashSet<T>> htmlHelper, Expression<Func<T, List<P>>> expression)
        {
            var buffer = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var p = ReflectionUtils.GetLocalPropertyName(expression);
            if (buffer.ContainsKey(p))
            {
                return (BindableList<P>)buffer[p];
            }
            var path = ReflectionUtils.GetFullPropertyName(expression);
            if (buffer.ContainsKey(path))
            {
                return (BindableList<P>)buffer[path];
            }
            var model = GetBindableForModel<T>(htmlHelper);
            var cache = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            var id = model.ParsedPath != string.Empty ? model.ParsedPath + "." + path : path;
            if (cache != null && cache.ContainsKey(id))
            {
                dynamic jsonObject = cache[id];
                dynamic r = jsonObject;
                return r;
            }
            var viewModelKey = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == p.ToLower());
            if (viewModelKey == null) throw new NullReferenceException(p);
            var viewModelValue = htmlHelper.ViewData[viewModelKey];
            dynamic v = viewModelValue;
            return (BindableList<P>)v;
        }
    }
}
