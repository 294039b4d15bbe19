using Forms.FormBinders;
using Forms.Reflection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Web.Mvc;

namespace Forms.Mvc.Helpers
{
    public static partial class FormBinderHelpers
    {
        #region List

        /// <summary>
        /// Resolves the bindable wrapper for a child set in a page whose model is List&lt;T&gt;.
        /// Sources are tried in a fixed order: the request's registry of bound items, then leftover
        /// posted data under the model's parsed path, then view data by local property name. The
        /// first source that holds the name wins, so an entry in the registry hides the other two.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<List<T>> htmlHelper, System.Linq.Expressions.Expression<Func<T, HashSet<P>>> expression)
        {
            // The registry is read with "as", so a missing entry yields null, and the ContainsKey
            // call on the next line then throws. Each call to this helper needs the registry to be
            // set up earlier in the same request.
            var bindedItems = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            // The local property name is tried before the full expression path. A registry entry
            // under the short name therefore takes priority over one under the full path, and the
            // full path is only used when the short name is absent.
            var partial = bindedItems.ContainsKey(expression.GetLocalPropertyName()) ? expression.GetLocalPropertyName() : expression.GetFullPropertyName();
            // The stored IBindable is cast directly. If the entry under this name is not a
            // BindableList<P>, an InvalidCastException is thrown rather than falling through to
            // the other sources.
            if (bindedItems.ContainsKey(partial)) return (BindableList<P>)bindedItems[partial];
            var fullpath = htmlHelper.GetBindableForModel();
            var unUsedItems = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            // The dot is added only when the model path is non-empty, so a root model gives a bare
            // key. For example, path "Orders" and partial "Lines" give "Orders.Lines", and an
            // empty path gives "Lines".
            var alldot = fullpath.ParsedPath != String.Empty ? fullpath.ParsedPath + "." : "";
            var key = alldot + partial;
            // The leftover bin is optional. When it is absent or lacks the key, lookup moves on to
            // view data.
            if (unUsedItems != null && unUsedItems.ContainsKey(key))
            {
                dynamic unused = unUsedItems[key];
                // The conversion from DynamicJsonObject is bound at runtime through dynamic. A
                // failed conversion surfaces as a runtime binder exception, not as a compile
                // error.
                BindableList<P> ext = unused;
                return ext;
            }
            // View data keys are matched without regard to case, using the local name only and
            // never the full path. When several keys differ only by case, the first one in
            // enumeration order is used.
            var targetElement = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == expression.GetLocalPropertyName().ToLower());
            // Reaching this point means none of the three sources knew the property. The exception
            // message carries the local property name.
            if (targetElement == null) throw new NullReferenceException(expression.GetLocalPropertyName());
            var p = htmlHelper.ViewData[targetElement];
            // The dynamic cast lets a user-defined conversion on the stored value's runtime type
            // take part, so the value need not already be a BindableList<P>.
            BindableList<P> exp = (BindableList<P>)(dynamic)p;
            return exp;
        }

        #endregion List

        #region Collection

        /// <summary>
        /// Same lookup order as the List overload, for a single property of each item in an
        /// ICollection&lt;T&gt; model. The result is a BindableObject&lt;P&gt;, not a list, so
        /// registry and view data entries for this name must hold that type.
        /// </summary>
        public static BindableObject<P> GetBindableFor<T, P>(this HtmlHelper<ICollection<T>> htmlHelper, System.Linq.Expressions.Expression<Func<T, P>> expression)
        {
            var bindedItems = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var partial = bindedItems.ContainsKey(expression.GetLocalPropertyName()) ? expression.GetLocalPropertyName() : expression.GetFullPropertyName();
            if (bindedItems.ContainsKey(partial)) return (BindableObject<P>)bindedItems[partial];
            var fullpath = htmlHelper.GetBindableForModel();
            var unUsedItems = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            var alldot = fullpath.ParsedPath != String.Empty ? fullpath.ParsedPath + "." : "";
            var key = alldot + partial;
            if (unUsedItems != null && unUsedItems.ContainsKey(key))
            {
                dynamic unused = unUsedItems[key];
                BindableObject<P> ext = unused;
                return ext;
            }
            var targetElement = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == expression.GetLocalPropertyName().ToLower());
            if (targetElement == null) throw new NullReferenceException(expression.GetLocalPropertyName());
            var p = htmlHelper.ViewData[targetElement];
            BindableObject<P> exp = (BindableObject<P>)(dynamic)p;
            return exp;
        }

        /// <summary>
        /// Same lookup as the other collection overloads, for a child declared as
        /// ICollection&lt;P&gt;. These overloads differ only in the declared type of the selected
        /// property, and every one returns a BindableList&lt;P&gt;.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<ICollection<T>> htmlHelper, System.Linq.Expressions.Expression<Func<T, ICollection<P>>> expression)
        {
            var bindedItems = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var partial = bindedItems.ContainsKey(expression.GetLocalPropertyName()) ? expression.GetLocalPropertyName() : expression.GetFullPropertyName();
            if (bindedItems.ContainsKey(partial)) return (BindableList<P>)bindedItems[partial];
            var fullpath = htmlHelper.GetBindableForModel();
            var unUsedItems = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            var alldot = fullpath.ParsedPath != String.Empty ? fullpath.ParsedPath + "." : "";
            var key = alldot + partial;
            if (unUsedItems != null && unUsedItems.ContainsKey(key))
            {
                dynamic unused = unUsedItems[key];
                BindableList<P> ext = unused;
                return ext;
            }
            var targetElement = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == expression.GetLocalPropertyName().ToLower());
            if (targetElement == null) throw new NullReferenceException(expression.GetLocalPropertyName());
            var p = htmlHelper.ViewData[targetElement];
            BindableList<P> exp = (BindableList<P>)(dynamic)p;
            return exp;
        }

        /// <summary>
        /// Child declared as IEnumerable&lt;P&gt;. Overload resolution chooses among these by the
        /// lambda's return type, so a property typed as a more specific collection picks its own
        /// overload.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<ICollection<T>> htmlHelper, System.Linq.Expressions.Expression<Func<T, IEnumerable<P>>> expression)
        {
            var bindedItems = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var partial = bindedItems.ContainsKey(expression.GetLocalPropertyName()) ? expression.GetLocalPropertyName() : expression.GetFullPropertyName();
            if (bindedItems.ContainsKey(partial)) return (BindableList<P>)bindedItems[partial];
            var fullpath = htmlHelper.GetBindableForModel();
            var unUsedItems = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            var alldot = fullpath.ParsedPath != String.Empty ? fullpath.ParsedPath + "." : "";
            var key = alldot + partial;
            if (unUsedItems != null && unUsedItems.ContainsKey(key))
            {
                dynamic unused = unUsedItems[key];
                BindableList<P> ext = unused;
                return ext;
            }
            var targetElement = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == expression.GetLocalPropertyName().ToLower());
            if (targetElement == null) throw new NullReferenceException(expression.GetLocalPropertyName());
            var p = htmlHelper.ViewData[targetElement];
            BindableList<P> exp = (BindableList<P>)(dynamic)p;
            return exp;
        }

        /// <summary>
        /// Child declared as ISet&lt;P&gt;. It resolves to the same BindableList&lt;P&gt; as
        /// ordered lists, which is an ISet&lt;P&gt; as well.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<ICollection<T>> htmlHelper, System.Linq.Expressions.Expression<Func<T, ISet<P>>> expression)
        {
            var bindedItems = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var partial = bindedItems.ContainsKey(expression.GetLocalPropertyName()) ? expression.GetLocalPropertyName() : expression.GetFullPropertyName();
            if (bindedItems.ContainsKey(partial)) return (BindableList<P>)bindedItems[partial];
            var fullpath = htmlHelper.GetBindableForModel();
            var unUsedItems = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            var alldot = fullpath.ParsedPath != String.Empty ? fullpath.ParsedPath + "." : "";
            var key = alldot + partial;
            if (unUsedItems != null && unUsedItems.ContainsKey(key))
            {
                dynamic unused = unUsedItems[key];
                BindableList<P> ext = unused;
                return ext;
            }
            var targetElement = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == expression.GetLocalPropertyName().ToLower());
            if (targetElement == null) throw new NullReferenceException(expression.GetLocalPropertyName());
            var p = htmlHelper.ViewData[targetElement];
            BindableList<P> exp = (BindableList<P>)(dynamic)p;
            return exp;
        }

        /// <summary>
        /// Child declared as IList&lt;P&gt;; same three-source lookup and casts as above.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<ICollection<T>> htmlHelper, System.Linq.Expressions.Expression<Func<T, IList<P>>> expression)
        {
            var bindedItems = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var partial = bindedItems.ContainsKey(expression.GetLocalPropertyName()) ? expression.GetLocalPropertyName() : expression.GetFullPropertyName();
            if (bindedItems.ContainsKey(partial)) return (BindableList<P>)bindedItems[partial];
            var fullpath = htmlHelper.GetBindableForModel();
            var unUsedItems = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            var alldot = fullpath.ParsedPath != String.Empty ? fullpath.ParsedPath + "." : "";
            var key = alldot + partial;
            if (unUsedItems != null && unUsedItems.ContainsKey(key))
            {
                dynamic unused = unUsedItems[key];
                BindableList<P> ext = unused;
                return ext;
            }
            var targetElement = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == expression.GetLocalPropertyName().ToLower());
            if (targetElement == null) throw new NullReferenceException(expression.GetLocalPropertyName());
            var p = htmlHelper.ViewData[targetElement];
            BindableList<P> exp = (BindableList<P>)(dynamic)p;
            return exp;
        }

        /// <summary>
        /// Child declared as List&lt;P&gt;; same three-source lookup and casts as above.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<ICollection<T>> htmlHelper, System.Linq.Expressions.Expression<Func<T, List<P>>> expression)
        {
            var bindedItems = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var partial = bindedItems.ContainsKey(expression.GetLocalPropertyName()) ? expression.GetLocalPropertyName() : expression.GetFullPropertyName();
            if (bindedItems.ContainsKey(partial)) return (BindableList<P>)bindedItems[partial];
            var fullpath = htmlHelper.GetBindableForModel();
            var unUsedItems = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            var alldot = fullpath.ParsedPath != String.Empty ? fullpath.ParsedPath + "." : "";
            var key = alldot + partial;
            if (unUsedItems != null && unUsedItems.ContainsKey(key))
            {
                dynamic unused = unUsedItems[key];
                BindableList<P> ext = unused;
                return ext;
            }
            var targetElement = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == expression.GetLocalPropertyName().ToLower());
            if (targetElement == null) throw new NullReferenceException(expression.GetLocalPropertyName());
            var p = htmlHelper.ViewData[targetElement];
            BindableList<P> exp = (BindableList<P>)(dynamic)p;
            return exp;
        }

        #endregion Collection
    }
}
