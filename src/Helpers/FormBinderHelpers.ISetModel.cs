/*
 * Resolves the bindable wrapper for a property of the elements of an ISet model inside a view. It
 * tries four sources in a fixed order: a per-request path dictionary keyed by the property's local
 * name, then the same dictionary keyed by the full name, then a per-request bin of unused JSON
 * objects keyed by the model's parsed path joined to the full name, and last the view data matched
 * on the local name. All lookups read HttpContext.Items and ViewData, so those entries must be
 * stored before a view calls these helpers. The overloads share this lookup and differ only in the
 * collection type the expression returns and in whether they yield a BindableObject or a
 * BindableList.
 */
using Forms.FormBinders;
using Forms.Reflection;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Web;
using System.Web.Mvc;

namespace Forms.Mvc.Helpers
{
    public static partial class FormBinderHelpers
    {
        /// <summary>
        /// Overload for properties of any type; the collection overloads below take a more specific
        /// Func result type, so C# overload resolution prefers them for properties typed as those
        /// collections.
        /// </summary>
        public static BindableObject<P> GetBindableFor<T, P>(this HtmlHelper<ISet<T>> htmlHelper, Expression<Func<T, P>> expression)
        {
            // The as cast yields null when the item is missing or of another type, so every
            // overload expects an IDictionary<string, IBindable> to be stored under this key
            // before it runs.
            var pathDictionary = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var localName = ReflectionUtils.GetLocalPropertyName(expression);
            // The local name is tried before the full name, so a local-name entry wins when both
            // keys exist.
            if (pathDictionary.ContainsKey(localName))
            {
                // The direct cast throws InvalidCastException if the stored bindable is not a
                // BindableObject<P> for this exact P.
                return (BindableObject<P>)pathDictionary[localName];
            }
            var fullName = ReflectionUtils.GetFullPropertyName(expression);
            if (pathDictionary.ContainsKey(fullName))
            {
                return (BindableObject<P>)pathDictionary[fullName];
            }

            // Reached only when neither name is in the path dictionary; the model's bindable
            // supplies the ParsedPath prefix for the bin key.
            var bindableModel = htmlHelper.GetBindableForModel();
            // Unlike the path dictionary, this bin may be absent; the null check below then sends
            // the lookup straight to view data.
            var unusedBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            // With ParsedPath "A.B" and full name "C" the key is "A.B.C"; with an empty ParsedPath
            // it is just "C", so no leading dot is added.
            var dictionaryKey = bindableModel.ParsedPath != string.Empty ? bindableModel.ParsedPath + "." + fullName : fullName;
            if (unusedBin != null && unusedBin.ContainsKey(dictionaryKey))
            {
                // Assigning through dynamic defers the conversion to run time, where it is picked
                // from the stored object's actual type; if no conversion to the target type
                // exists, a RuntimeBinderException is thrown.
                dynamic dynamicJson = unusedBin[dictionaryKey];
                BindableObject<P> item = dynamicJson;
                // The entry is left in the bin, so a later call with the same key finds it again.
                return item;
            }
            else
            {
                // Both sides are lowered before comparing, so "Name" matches "name"; if several
                // keys differ only by case, the first in enumeration order wins. Only the local
                // name is matched here, not the full or prefixed path.
                var viewDataKey = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localName.ToLower())
                    ?? throw new NullReferenceException(localName);
                dynamic value = htmlHelper.ViewData[viewDataKey];
                // The cast runs at run time, so a view data entry of another type throws instead
                // of yielding null.
                return (BindableObject<P>)value;
            }
        }
        /// <summary>
        /// Chosen for properties typed ICollection&lt;P&gt;; returns a BindableList&lt;P&gt;
        /// through the same four-step lookup as the overload above.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<ISet<T>> htmlHelper, Expression<Func<T, ICollection<P>>> expression)
        {
            var pathDictionary = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var localName = ReflectionUtils.GetLocalPropertyName(expression);
            if (pathDictionary.ContainsKey(localName))
            {
                // The stored bindable must be a BindableList<P>; a BindableObject under the same
                // name makes this cast throw.
                return (BindableList<P>)pathDictionary[localName];
            }
            var fullName = ReflectionUtils.GetFullPropertyName(expression);
            if (pathDictionary.ContainsKey(fullName))
            {
                return (BindableList<P>)pathDictionary[fullName];
            }

            var bindableModel = htmlHelper.GetBindableForModel();
            var unusedBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            // Same key rule as the scalar overload: the parsed path and the full name are joined
            // with a dot unless the parsed path is empty.
            var dictionaryKey = bindableModel.ParsedPath != string.Empty ? bindableModel.ParsedPath + "." + fullName : fullName;
            if (unusedBin != null && unusedBin.ContainsKey(dictionaryKey))
            {
                dynamic dynamicJson = unusedBin[dictionaryKey];
                // The runtime conversion here targets BindableList<P>, so the bin entry must
                // convert to the list type, not the object type.
                BindableList<P> item = dynamicJson;
                return item;
            }
            else
            {
                // When no key matches, the thrown NullReferenceException carries the local name as
                // its message, which identifies the missing property.
                var viewDataKey = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localName.ToLower())
                    ?? throw new NullReferenceException(localName);
                dynamic value = htmlHelper.ViewData[viewDataKey];
                return (BindableList<P>)value;
            }
        }
        /// <summary>
        /// Chosen for properties typed IEnumerable&lt;P&gt;; same lookup order and list result as
        /// the ICollection overload.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<ISet<T>> htmlHelper, Expression<Func<T, IEnumerable<P>>> expression)
        {
            var pathDictionary = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var localName = ReflectionUtils.GetLocalPropertyName(expression);
            if (pathDictionary.ContainsKey(localName))
            {
                return (BindableList<P>)pathDictionary[localName];
            }
            var fullName = ReflectionUtils.GetFullPropertyName(expression);
            if (pathDictionary.ContainsKey(fullName))
            {
                return (BindableList<P>)pathDictionary[fullName];
            }

            // The model bindable is fetched only after both path dictionary lookups miss, so a hit
            // there never touches the model.
            var bindableModel = htmlHelper.GetBindableForModel();
            var unusedBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            var dictionaryKey = bindableModel.ParsedPath != string.Empty ? bindableModel.ParsedPath + "." + fullName : fullName;
            if (unusedBin != null && unusedBin.ContainsKey(dictionaryKey))
            {
                dynamic dynamicJson = unusedBin[dictionaryKey];
                BindableList<P> item = dynamicJson;
                return item;
            }
            else
            {
                var viewDataKey = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localName.ToLower())
                    ?? throw new NullReferenceException(localName);
                dynamic value = htmlHelper.ViewData[viewDataKey];
                return (BindableList<P>)value;
            }
        }
        /// <summary>
        /// Chosen for properties typed ISet&lt;P&gt;; the result is still a BindableList&lt;P&gt;,
        /// so set semantics are not carried into the bindable.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<ISet<T>> htmlHelper, Expression<Func<T, ISet<P>>> expression)
        {
            var pathDictionary = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var localName = ReflectionUtils.GetLocalPropertyName(expression);
            if (pathDictionary.ContainsKey(localName))
            {
                return (BindableList<P>)pathDictionary[localName];
            }
            var fullName = ReflectionUtils.GetFullPropertyName(expression);
            if (pathDictionary.ContainsKey(fullName))
            {
                return (BindableList<P>)pathDictionary[fullName];
            }

            var bindableModel = htmlHelper.GetBindableForModel();
            var unusedBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            // An empty ParsedPath is compared by value, so the model at the root of the path
            // produces a bare full-name key.
            var dictionaryKey = bindableModel.ParsedPath != string.Empty ? bindableModel.ParsedPath + "." + fullName : fullName;
            if (unusedBin != null && unusedBin.ContainsKey(dictionaryKey))
            {
                dynamic dynamicJson = unusedBin[dictionaryKey];
                BindableList<P> item = dynamicJson;
                return item;
            }
            else
            {
                var viewDataKey = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localName.ToLower())
                    ?? throw new NullReferenceException(localName);
                dynamic value = htmlHelper.ViewData[viewDataKey];
                return (BindableList<P>)value;
            }
        }
        /// <summary>
        /// Chosen for properties typed IList&lt;P&gt;; same lookup and list result as the other
        /// collection overloads.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<ISet<T>> htmlHelper, Expression<Func<T, IList<P>>> expression)
        {
            var pathDictionary = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var localName = ReflectionUtils.GetLocalPropertyName(expression);
            if (pathDictionary.ContainsKey(localName))
            {
                return (BindableList<P>)pathDictionary[localName];
            }
            var fullName = ReflectionUtils.GetFullPropertyName(expression);
            if (pathDictionary.ContainsKey(fullName))
            {
                return (BindableList<P>)pathDictionary[fullName];
            }

            var bindableModel = htmlHelper.GetBindableForModel();
            var unusedBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            var dictionaryKey = bindableModel.ParsedPath != string.Empty ? bindableModel.ParsedPath + "." + fullName : fullName;
            // The bin is consulted only when the request stored one; otherwise lookup falls
            // through to view data.
            if (unusedBin != null && unusedBin.ContainsKey(dictionaryKey))
            {
                dynamic dynamicJson = unusedBin[dictionaryKey];
                BindableList<P> item = dynamicJson;
                return item;
            }
            else
            {
                var viewDataKey = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localName.ToLower())
                    ?? throw new NullReferenceException(localName);
                dynamic value = htmlHelper.ViewData[viewDataKey];
                return (BindableList<P>)value;
            }
        }
        /// <summary>
        /// Chosen for properties typed List&lt;P&gt;; an exact match on the concrete list type, so
        /// it wins over the interface overloads for such properties.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<ISet<T>> htmlHelper, Expression<Func<T, List<P>>> expression)
        {
            var pathDictionary = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var localName = ReflectionUtils.GetLocalPropertyName(expression);
            if (pathDictionary.ContainsKey(localName))
            {
                return (BindableList<P>)pathDictionary[localName];
            }
            var fullName = ReflectionUtils.GetFullPropertyName(expression);
            if (pathDictionary.ContainsKey(fullName))
            {
                return (BindableList<P>)pathDictionary[fullName];
            }

            var bindableModel = htmlHelper.GetBindableForModel();
            var unusedBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            var dictionaryKey = bindableModel.ParsedPath != string.Empty ? bindableModel.ParsedPath + "." + fullName : fullName;
            if (unusedBin != null && unusedBin.ContainsKey(dictionaryKey))
            {
                dynamic dynamicJson = unusedBin[dictionaryKey];
                BindableList<P> item = dynamicJson;
                return item;
            }
            else
            {
                // Matching is by local name only, so two properties with the same name on
                // different paths resolve to the same view data entry.
                var viewDataKey = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localName.ToLower())
                    ?? throw new NullReferenceException(localName);
                dynamic value = htmlHelper.ViewData[viewDataKey];
                return (BindableList<P>)value;
            }
        }    

        /// <summary>
        /// Chosen for properties typed HashSet&lt;P&gt;; same lookup as the other collection
        /// overloads, with different local names.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<ISet<T>> htmlHelper, Expression<Func<T, HashSet<P>>> expression)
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
            // The element type is passed explicitly to GetBindableForModel here; the other
            // overloads rely on type inference for the same call.
            var model = GetBindableForModel<T>(htmlHelper);
            var unusedBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            var binKey = model.ParsedPath != string.Empty ? model.ParsedPath + "." + path : path;
            if (unusedBin != null && unusedBin.ContainsKey(binKey))
            {
                dynamic jsonObject = unusedBin[binKey];
                // The method's return type forces the runtime conversion of the dynamic value to
                // BindableList<P> at this return, with the same RuntimeBinderException if none
                // exists.
                return jsonObject;
            }
            var viewModelKey = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == p.ToLower());
            // Same outcome as the throw expressions in the other overloads: a
            // NullReferenceException whose message is the local name.
            if (viewModelKey == null) throw new NullReferenceException(p);
            dynamic viewModelValue = htmlHelper.ViewData[viewModelKey];
            // The runtime cast throws if the view data entry is not a BindableList<P>.
            return (BindableList<P>)viewModelValue;
        }

    }
}
