/*
 * Extension methods that find the bindable value for a property picked by a lambda when the view's
 * model is a HashSet<T>. The overloads differ only in the property's declared type: the scalar one
 * returns BindableObject<P>, and the collection ones return BindableList<P>. Each overload tries
 * four sources in a fixed order: the request's path dictionary by local name, then the same
 * dictionary by full name, then the unused bin under the model's parsed path joined with the full
 * name, and finally a ViewData entry whose key matches the local name ignoring case. The two
 * dictionaries are shared through HttpContext.Items, so they must be stored there earlier in the
 * same request.
 */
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
        /// Scalar overload, where P is the property's own type. The lookup order sets precedence: a
        /// path-dictionary hit wins over a bin hit, and a bin hit wins over ViewData.
        /// </summary>
        public static BindableObject<P> GetBindableFor<T, P>(this HtmlHelper<HashSet<T>> htmlHelper, Expression<Func<T, P>> expression)
        {
            // The `as` cast yields null when the Items entry is missing or has another type, and
            // the ContainsKey call below then throws. This entry is therefore required, while the
            // bin further down is optional.
            var pathDictionary = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var p = ReflectionUtils.GetLocalPropertyName(expression);
            // The local name is tried before the full name, so an entry under the shorter key
            // shadows one under the full path.
            if (pathDictionary.ContainsKey(p))
            {
                // The cast is explicit, so an entry stored as a different bindable type throws
                // InvalidCastException here and does not fall through to the later sources.
                return (BindableObject<P>)pathDictionary[p];
            }
            var path = ReflectionUtils.GetFullPropertyName(expression);
            if (pathDictionary.ContainsKey(path))
            {
                return (BindableObject<P>)pathDictionary[path];
            }
            // The model's ParsedPath is only used to prefix the bin key, so it is fetched only
            // once both dictionary lookups have missed.
            var model = GetBindableForModel<T>(htmlHelper);
            var unusedBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            // A worked example: ParsedPath "Order" with path "Lines" gives "Order.Lines", and an
            // empty ParsedPath gives just "Lines". No dot is added when the prefix is empty.
            var binKey = model.ParsedPath != string.Empty ? model.ParsedPath + "." + path : path;
            if (unusedBin != null && unusedBin.ContainsKey(binKey))
            {
                // Holding the entry as dynamic makes the conversion to the return type happen at
                // runtime, so a DynamicJsonObject that cannot convert fails with a runtime binder
                // error rather than a compile error.
                dynamic jsonObject = unusedBin[binKey];
                return jsonObject;
            }
            // Keys are compared after ToLower on both sides, so "items" in ViewData matches the
            // local name "Items". If several keys differ only in case, the first one enumerated
            // wins.
            var viewModelKey = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == p.ToLower());
            // When nothing matches, the exception message is the local property name, which tells
            // which lookup failed.
            if (viewModelKey == null) throw new NullReferenceException(p);
            dynamic viewModelValue = htmlHelper.ViewData[viewModelKey];
            return (BindableObject<P>)viewModelValue;
        }

        /// <summary>
        /// Overload for a property typed ICollection&lt;P&gt;. It follows the same four-step
        /// lookup, but every source is cast or converted to BindableList&lt;P&gt;.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<HashSet<T>> htmlHelper, Expression<Func<T, ICollection<P>>> expression)
        {
            var pathDictionary = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var p = ReflectionUtils.GetLocalPropertyName(expression);
            // As in the scalar overload, the local name shadows the full name.
            if (pathDictionary.ContainsKey(p))
            {
                return (BindableList<P>)pathDictionary[p];
            }
            var path = ReflectionUtils.GetFullPropertyName(expression);
            if (pathDictionary.ContainsKey(path))
            {
                return (BindableList<P>)pathDictionary[path];
            }
            var model = GetBindableForModel<T>(htmlHelper);
            var unusedBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            // The bin key is built the same way as in the scalar overload, with an empty
            // ParsedPath leaving the path unprefixed.
            var binKey = model.ParsedPath != string.Empty ? model.ParsedPath + "." + path : path;
            if (unusedBin != null && unusedBin.ContainsKey(binKey))
            {
                dynamic jsonObject = unusedBin[binKey];
                return jsonObject;
            }
            var viewModelKey = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == p.ToLower());
            if (viewModelKey == null) throw new NullReferenceException(p);
            dynamic viewModelValue = htmlHelper.ViewData[viewModelKey];
            return (BindableList<P>)viewModelValue;
        }

        /// <summary>
        /// Overload for a property typed IEnumerable&lt;P&gt;, with the same lookup and
        /// BindableList&lt;P&gt; result.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<HashSet<T>> htmlHelper, Expression<Func<T, IEnumerable<P>>> expression)
        {
            var pathDictionary = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var p = ReflectionUtils.GetLocalPropertyName(expression);
            if (pathDictionary.ContainsKey(p))
            {
                return (BindableList<P>)pathDictionary[p];
            }
            var path = ReflectionUtils.GetFullPropertyName(expression);
            if (pathDictionary.ContainsKey(path))
            {
                return (BindableList<P>)pathDictionary[path];
            }
            var model = GetBindableForModel<T>(htmlHelper);
            var unusedBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            var binKey = model.ParsedPath != string.Empty ? model.ParsedPath + "." + path : path;
            // The bin is consulted only when it exists in Items, and a miss falls through to
            // ViewData.
            if (unusedBin != null && unusedBin.ContainsKey(binKey))
            {
                dynamic jsonObject = unusedBin[binKey];
                return jsonObject;
            }
            var viewModelKey = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == p.ToLower());
            if (viewModelKey == null) throw new NullReferenceException(p);
            dynamic viewModelValue = htmlHelper.ViewData[viewModelKey];
            return (BindableList<P>)viewModelValue;
        }

        /// <summary>
        /// Overload for a property typed ISet&lt;P&gt;, with the same lookup and
        /// BindableList&lt;P&gt; result.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<HashSet<T>> htmlHelper, Expression<Func<T, ISet<P>>> expression)
        {
            var pathDictionary = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var p = ReflectionUtils.GetLocalPropertyName(expression);
            if (pathDictionary.ContainsKey(p))
            {
                return (BindableList<P>)pathDictionary[p];
            }
            var path = ReflectionUtils.GetFullPropertyName(expression);
            if (pathDictionary.ContainsKey(path))
            {
                return (BindableList<P>)pathDictionary[path];
            }
            var model = GetBindableForModel<T>(htmlHelper);
            var unusedBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            var binKey = model.ParsedPath != string.Empty ? model.ParsedPath + "." + path : path;
            if (unusedBin != null && unusedBin.ContainsKey(binKey))
            {
                dynamic jsonObject = unusedBin[binKey];
                return jsonObject;
            }
            var viewModelKey = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == p.ToLower());
            // Throws when ViewData has no key matching the local name in any casing.
            if (viewModelKey == null) throw new NullReferenceException(p);
            dynamic viewModelValue = htmlHelper.ViewData[viewModelKey];
            return (BindableList<P>)viewModelValue;
        }

        /// <summary>
        /// Overload for a property typed IList&lt;P&gt;, with the same lookup and
        /// BindableList&lt;P&gt; result.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<HashSet<T>> htmlHelper, Expression<Func<T, IList<P>>> expression)
        {
            var pathDictionary = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var p = ReflectionUtils.GetLocalPropertyName(expression);
            if (pathDictionary.ContainsKey(p))
            {
                return (BindableList<P>)pathDictionary[p];
            }
            var path = ReflectionUtils.GetFullPropertyName(expression);
            if (pathDictionary.ContainsKey(path))
            {
                return (BindableList<P>)pathDictionary[path];
            }
            var model = GetBindableForModel<T>(htmlHelper);
            var unusedBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            // The key joins the model's parsed path and the full property path with a dot.
            var binKey = model.ParsedPath != string.Empty ? model.ParsedPath + "." + path : path;
            if (unusedBin != null && unusedBin.ContainsKey(binKey))
            {
                dynamic jsonObject = unusedBin[binKey];
                return jsonObject;
            }
            var viewModelKey = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == p.ToLower());
            if (viewModelKey == null) throw new NullReferenceException(p);
            dynamic viewModelValue = htmlHelper.ViewData[viewModelKey];
            return (BindableList<P>)viewModelValue;
        }

        /// <summary>
        /// Overload for a property typed List&lt;P&gt;, with the same lookup and
        /// BindableList&lt;P&gt; result.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<HashSet<T>> htmlHelper, Expression<Func<T, List<P>>> expression)
        {
            var pathDictionary = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var p = ReflectionUtils.GetLocalPropertyName(expression);
            if (pathDictionary.ContainsKey(p))
            {
                return (BindableList<P>)pathDictionary[p];
            }
            var path = ReflectionUtils.GetFullPropertyName(expression);
            if (pathDictionary.ContainsKey(path))
            {
                return (BindableList<P>)pathDictionary[path];
            }
            var model = GetBindableForModel<T>(htmlHelper);
            var unusedBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            var binKey = model.ParsedPath != string.Empty ? model.ParsedPath + "." + path : path;
            if (unusedBin != null && unusedBin.ContainsKey(binKey))
            {
                dynamic jsonObject = unusedBin[binKey];
                return jsonObject;
            }
            var viewModelKey = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == p.ToLower());
            // Missing ViewData keys are reported with the local name as the message.
            if (viewModelKey == null) throw new NullReferenceException(p);
            dynamic viewModelValue = htmlHelper.ViewData[viewModelKey];
            return (BindableList<P>)viewModelValue;
        }

        /// <summary>
        /// Overload for a property typed HashSet&lt;P&gt;, with the same four-step lookup and
        /// BindableList&lt;P&gt; result. Only the variable names differ from the other overloads.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<HashSet<T>> htmlHelper, Expression<Func<T, HashSet<P>>> expression)
        {
            var pathDictionary = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<String, IBindable>;
            var localname = ReflectionUtils.GetLocalPropertyName(expression);
            if (pathDictionary.ContainsKey(localname))
            {
                return (BindableList<P>)pathDictionary[localname];
            }
            var fullName = ReflectionUtils.GetFullPropertyName(expression);
            if (pathDictionary.ContainsKey(fullName))
            {
                return (BindableList<P>)pathDictionary[fullName];
            }

            // The extension call infers T from htmlHelper, so it reaches the same model lookup as
            // the explicit GetBindableForModel<T> calls in the other overloads.
            var model = htmlHelper.GetBindableForModel();
            var unusedBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<String, DynamicJsonObject>;
            // The comparison with "" behaves like string.Empty in the other overloads, so an empty
            // parsed path leaves fullName unprefixed.
            var propertyName = model.ParsedPath != "" ? model.ParsedPath + "." + fullName : fullName;

            if (unusedBin != null && unusedBin.ContainsKey(propertyName))
            {
                // The bin entry is returned through dynamic, so its conversion to BindableList<P>
                // is checked only at runtime.
                dynamic propValue = unusedBin[propertyName];
                return propValue;
            }

            // This is the same case-insensitive key match as the other overloads, using the local
            // name rather than the full path.
            var key = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localname.ToLower());
            if (key == null) throw new NullReferenceException(localname);
            dynamic value = htmlHelper.ViewData[key];
            // The ViewData value is cast explicitly, so a value of another type throws at runtime.
            return (BindableList<P>)value;
        }
    }
}
