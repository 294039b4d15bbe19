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
        /// Resolves the binding list for a set-valued property of each item. It tries four sources
        /// in a fixed order: the request registry under the local name, the registry under the full
        /// name, the leftover parsed items under the parent path, and view data. The first match
        /// wins. This overload extends a helper over IEnumerable&lt;T&gt;, while the other
        /// overloads extend IList&lt;T&gt;.
        /// </summary>
        public static BindableList<P> GetBindableFor<T,P>(this HtmlHelper<IEnumerable<T>> htmlHelper, Expression<Func<T, HashSet<P>>> expression)
        {
            IDictionary<string, IBindable> bindable = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var localname = ReflectionUtils.GetLocalPropertyName(expression);

            // The local name is tried before the full name, so an entry under the short name
            // shadows one under the full path.
            if (bindable.ContainsKey(localname))
                return (BindableList<P>)bindable[localname];

            var name = ReflectionUtils.GetFullPropertyName(expression);

            if (bindable.ContainsKey(name))
                return (BindableList<P>)bindable[name];

            BindableList<T> parent = GetBindableForModel<T>(htmlHelper);
            IDictionary<string, DynamicJsonObject> binnedItems = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            // The leftover items are keyed by the parent's parsed path joined to the full name. A
            // parent path of "Orders" and a name of "Lines" give "Orders.Lines". An empty parent
            // path gives "Lines" with no leading dot.
            string fullPath = parent.ParsedPath != string.Empty ? parent.ParsedPath + "." + name : name;

            // This source is optional. When nothing was stored under this request key, the lookup
            // moves on to view data instead of failing.
            if (binnedItems != null && binnedItems.ContainsKey(fullPath))
                return (dynamic)binnedItems[fullPath];

            // View data keys are matched on the local name, ignoring case through ToLower. When
            // several keys differ only by case, the first one in key order is used.
            var viewDataKey = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localname.ToLower());
            // The exception message carries the local name, so the failing property can be
            // identified from the error.
            if (viewDataKey == null) throw new NullReferenceException(localname);
            // The value passes through dynamic first, so any runtime conversion it defines can
            // apply before the cast.
            return (BindableList<P>)(dynamic)htmlHelper.ViewData[viewDataKey];
        }

        /// <summary>
        /// Resolves the binding object for a single-valued property of each item, using the same
        /// lookup order as the list overloads. It is picked when the expression's result type
        /// matches none of the collection overloads.
        /// </summary>
        public static BindableObject<P> GetBindableFor<T, P>(this HtmlHelper<IList<T>> htmlHelper, Expression<Func<T, P>> expression)
        {
            IDictionary<string, IBindable> bindable = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var localname = ReflectionUtils.GetLocalPropertyName(expression);

            // Registry entries are cast to the object form here. A property registered as a list
            // under the same name fails this cast.
            if (bindable.ContainsKey(localname))
                return (BindableObject<P>)bindable[localname];

            var name = ReflectionUtils.GetFullPropertyName(expression);

            if (bindable.ContainsKey(name))
                return (BindableObject<P>)bindable[name];

            BindableList<T> parent = GetBindableForModel<T>(htmlHelper);
            IDictionary<string, DynamicJsonObject> binnedItems = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            string fullPath = parent.ParsedPath != string.Empty ? parent.ParsedPath + "." + name : name;

            if (binnedItems != null && binnedItems.ContainsKey(fullPath))
                return (dynamic)binnedItems[fullPath];

            var viewDataKey = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localname.ToLower());
            if (viewDataKey == null) throw new NullReferenceException(localname);
            return (BindableObject<P>)(dynamic)htmlHelper.ViewData[viewDataKey];
        }

        /// <summary>
        /// This overload and the ones after it differ only in the collection type the expression
        /// returns. C# picks the overload from the property's declared type, so each supported
        /// collection interface needs its own entry.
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
            string fullPath = parent.ParsedPath != string.Empty ? parent.ParsedPath + "." + name : name;

            if (binnedItems != null && binnedItems.ContainsKey(fullPath))
                return (dynamic)binnedItems[fullPath];

            var viewDataKey = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localname.ToLower());
            if (viewDataKey == null) throw new NullReferenceException(localname);
            return (BindableList<P>)(dynamic)htmlHelper.ViewData[viewDataKey];
        }

        /// <summary>
        /// A property declared as a more specific collection type binds to the matching overload
        /// rather than this one, because overload resolution prefers the closest parameter type.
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

            if (binnedItems != null && binnedItems.ContainsKey(fullPath))
                return (dynamic)binnedItems[fullPath];

            var viewDataKey = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localname.ToLower());
            if (viewDataKey == null) throw new NullReferenceException(localname);
            return (BindableList<P>)(dynamic)htmlHelper.ViewData[viewDataKey];
        }

        /// <summary>
        /// This overload handles properties declared as ISet&lt;P&gt;. A property declared as
        /// HashSet&lt;P&gt; on a list model has no matching overload among these.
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

            var viewDataKey = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localname.ToLower());
            if (viewDataKey == null) throw new NullReferenceException(localname);
            return (BindableList<P>)(dynamic)htmlHelper.ViewData[viewDataKey];
        }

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
        /// This overload handles properties declared as List&lt;P&gt; and returns the same list
        /// form as the interface overloads.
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
    }
}
