/*
 * Extension methods on HtmlHelper<IList<T>> find the bindable object for a property chosen by a
 * lambda over the list's element type. Each overload looks in the same order: the request's path
 * dictionary in HttpContext.Items, first by the local property name and then by the full name.
 * Next it tries the optional unused bin, keyed by the list model's ParsedPath joined to the full
 * name. Last it tries ViewData, matching the local name without regard to case, and throws if
 * nothing is found there. The overloads differ only in the property type they accept and in
 * whether they return BindableObject<P> or BindableList<P>.
 */
using Forms.FormBinders;
using Forms.Reflection;
using System;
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
        /// A property that is not a collection comes back as BindableObject&lt;P&gt;. The overloads
        /// below take collection-typed properties and return BindableList&lt;P&gt; of the element
        /// type, and the compiler picks among them by the declared type of the selected property.
        /// </summary>
        public static BindableObject<P> GetBindableFor<T, P>(this HtmlHelper<IList<T>> htmlHelper, Expression<Func<T, P>> expression)
        {
            // The path dictionary is used without a null check, so it must be stored in
            // HttpContext.Items under this key before any helper here runs in the request.
            IDictionary<string, IBindable> bindable = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var localname = ReflectionUtils.GetLocalPropertyName(expression);

            // The local name is tried before the full name, so an entry keyed by the short name
            // wins even when a full-name entry also exists. The direct cast throws
            // InvalidCastException if the stored bindable has another type.
            if (bindable.ContainsKey(localname))
                return (BindableObject<P>)bindable[localname];

            var name = ReflectionUtils.GetFullPropertyName(expression);

            if (bindable.ContainsKey(name))
                return (BindableObject<P>)bindable[name];

            // This is the bindable for the whole list model; its ParsedPath becomes the prefix of
            // the bin key.
            BindableList<T> parent = GetBindableForModel<T>(htmlHelper);
            IDictionary<string, DynamicJsonObject> binnedItems = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            // For example, with ParsedPath "Orders" and name "Lines" the key is "Orders.Lines";
            // with an empty ParsedPath it is just "Lines".
            string fullPath = parent.ParsedPath != string.Empty ? parent.ParsedPath + "." + name : name;

            // The bin is optional. When it is absent or lacks the key, the lookup goes on to
            // ViewData instead of failing.
            if (binnedItems != null && binnedItems.ContainsKey(fullPath))
                return (dynamic)binnedItems[fullPath];

            // Keys are matched by lowercasing both sides. If several keys differ only by case, the
            // first one in ViewData's key order is used.
            var viewDataKey = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localname.ToLower());
            // When there is no matching ViewData entry, the failure is reported as a
            // NullReferenceException whose message is the local name.
            if (viewDataKey == null) throw new NullReferenceException(localname);
            // The hop through dynamic lets the cast use a conversion chosen at run time rather
            // than only a reference cast.
            return (BindableObject<P>)(dynamic)htmlHelper.ViewData[viewDataKey];
        }

        /// <summary>
        /// For ICollection&lt;P&gt; properties the steps are the same, but every cast targets
        /// BindableList&lt;P&gt;, so entries found in the dictionary must be lists of the element
        /// type.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<IList<T>> htmlHelper, Expression<Func<T, ICollection<P>>> expression)
        {
            IDictionary<string, IBindable> bindable = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var localname = ReflectionUtils.GetLocalPropertyName(expression);

            if (bindable.ContainsKey(localname))
                return (BindableList<P>)bindable[localname];

            var name = ReflectionUtils.GetFullPropertyName(expression);

            if (bindable.ContainsKey(name))
                return (BindableList<P>)bindable[name];

            BindableList<T> parent = GetBindableForModel<T>(htmlHelper);
            IDictionary<string, DynamicJsonObject> binnedItems = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            // The same key rule applies here: the parent's path, a dot, then the full name, or the
            // full name alone when the path is empty.
            string fullPath = parent.ParsedPath != string.Empty ? parent.ParsedPath + "." + name : name;

            if (binnedItems != null && binnedItems.ContainsKey(fullPath))
                return (dynamic)binnedItems[fullPath];

            var viewDataKey = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localname.ToLower());
            if (viewDataKey == null) throw new NullReferenceException(localname);
            return (BindableList<P>)(dynamic)htmlHelper.ViewData[viewDataKey];
        }

        /// <summary>
        /// For IEnumerable&lt;P&gt; properties the lookup order is the same and the result is a
        /// BindableList&lt;P&gt;.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<IList<T>> htmlHelper, Expression<Func<T, IEnumerable<P>>> expression)
        {
            IDictionary<string, IBindable> bindable = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var localname = ReflectionUtils.GetLocalPropertyName(expression);

            if (bindable.ContainsKey(localname))
                return (BindableList<P>)bindable[localname];

            var name = ReflectionUtils.GetFullPropertyName(expression);

            if (bindable.ContainsKey(name))
                return (BindableList<P>)bindable[name];

            BindableList<T> parent = GetBindableForModel<T>(htmlHelper);
            IDictionary<string, DynamicJsonObject> binnedItems = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            string fullPath = parent.ParsedPath != string.Empty ? parent.ParsedPath + "." + name : name;

            // A bin hit is converted at run time, as in the overloads above.
            if (binnedItems != null && binnedItems.ContainsKey(fullPath))
                return (dynamic)binnedItems[fullPath];

            var viewDataKey = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localname.ToLower());
            if (viewDataKey == null) throw new NullReferenceException(localname);
            return (BindableList<P>)(dynamic)htmlHelper.ViewData[viewDataKey];
        }

        /// <summary>
        /// For ISet&lt;P&gt; properties the steps are the same, and the result is still a
        /// BindableList&lt;P&gt; rather than a set-specific type.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<IList<T>> htmlHelper, Expression<Func<T, ISet<P>>> expression)
        {
            IDictionary<string, IBindable> bindable = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var localname = ReflectionUtils.GetLocalPropertyName(expression);

            if (bindable.ContainsKey(localname))
                return (BindableList<P>)bindable[localname];

            var name = ReflectionUtils.GetFullPropertyName(expression);

            if (bindable.ContainsKey(name))
                return (BindableList<P>)bindable[name];

            BindableList<T> parent = GetBindableForModel<T>(htmlHelper);
            IDictionary<string, DynamicJsonObject> binnedItems = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            string fullPath = parent.ParsedPath != string.Empty ? parent.ParsedPath + "." + name : name;

            if (binnedItems != null && binnedItems.ContainsKey(fullPath))
                return (dynamic)binnedItems[fullPath];

            // A case-insensitive ViewData match is the last resort, as in every overload here.
            var viewDataKey = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localname.ToLower());
            if (viewDataKey == null) throw new NullReferenceException(localname);
            return (BindableList<P>)(dynamic)htmlHelper.ViewData[viewDataKey];
        }

        /// <summary>
        /// For IList&lt;P&gt; properties the steps are the same and the result is a
        /// BindableList&lt;P&gt;.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<IList<T>> htmlHelper, Expression<Func<T, IList<P>>> expression)
        {
            IDictionary<string, IBindable> bindable = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var localname = ReflectionUtils.GetLocalPropertyName(expression);

            if (bindable.ContainsKey(localname))
                return (BindableList<P>)bindable[localname];

            var name = ReflectionUtils.GetFullPropertyName(expression);

            if (bindable.ContainsKey(name))
                return (BindableList<P>)bindable[name];

            BindableList<T> parent = GetBindableForModel<T>(htmlHelper);
            IDictionary<string, DynamicJsonObject> binnedItems = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            string fullPath = parent.ParsedPath != string.Empty ? parent.ParsedPath + "." + name : name;

            if (binnedItems != null && binnedItems.ContainsKey(fullPath))
                return (dynamic)binnedItems[fullPath];

            var viewDataKey = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localname.ToLower());
            if (viewDataKey == null) throw new NullReferenceException(localname);
            return (BindableList<P>)(dynamic)htmlHelper.ViewData[viewDataKey];
        }

        /// <summary>
        /// For List&lt;P&gt; properties the steps are the same. Because this overload names the
        /// concrete type, a List&lt;P&gt; property binds here rather than to the interface
        /// overloads.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<IList<T>> htmlHelper, Expression<Func<T, List<P>>> expression)
        {
            IDictionary<string, IBindable> bindable = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var localname = ReflectionUtils.GetLocalPropertyName(expression);

            if (bindable.ContainsKey(localname))
                return (BindableList<P>)bindable[localname];

            var name = ReflectionUtils.GetFullPropertyName(expression);

            if (bindable.ContainsKey(name))
                return (BindableList<P>)bindable[name];

            BindableList<T> parent = GetBindableForModel<T>(htmlHelper);
            IDictionary<string, DynamicJsonObject> binnedItems = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            string fullPath = parent.ParsedPath != string.Empty ? parent.ParsedPath + "." + name : name;

            if (binnedItems != null && binnedItems.ContainsKey(fullPath))
                return (dynamic)binnedItems[fullPath];

            var viewDataKey = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localname.ToLower());
            if (viewDataKey == null) throw new NullReferenceException(localname);
            return (BindableList<P>)(dynamic)htmlHelper.ViewData[viewDataKey];
        }

       /// <summary>
       /// For HashSet&lt;P&gt; properties the same lookups run in the same order, written with
       /// braces and differently named locals.
       /// </summary>
       public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<IList<T>> htmlHelper, Expression<Func<T, HashSet<P>>> expression)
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

            // The type argument is inferred from htmlHelper, so this is the same call as
            // GetBindableForModel<T> in the other overloads.
            var bindableModel = htmlHelper.GetBindableForModel();
            var unusedBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            // The key is built the same way as fullPath above; the dictionary key is the parent's
            // ParsedPath followed by the full name.
            var dictionaryKey = bindableModel.ParsedPath != string.Empty ? bindableModel.ParsedPath + "." + fullName : fullName;
            if (unusedBin != null && unusedBin.ContainsKey(dictionaryKey))
            {
                dynamic dynamicJson = unusedBin[dictionaryKey];
                // Assigning the dynamic value to a typed local performs the run-time conversion to
                // BindableList<P> that the other overloads get by returning through dynamic.
                BindableList<P> item = dynamicJson;
                return item;
            }
            else
            {
                // The throw expression after ?? gives the same NullReferenceException carrying the
                // local name as the separate null checks in the other overloads.
                var viewDataKey = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localName.ToLower())
                    ?? throw new NullReferenceException(localName);
                dynamic value = htmlHelper.ViewData[viewDataKey];
                // The explicit cast from dynamic is bound at run time against the stored value's
                // actual type.
                return (BindableList<P>)value;
            }
        }
    }
}
