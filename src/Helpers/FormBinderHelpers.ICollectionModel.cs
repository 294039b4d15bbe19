/*
 * Resolves the bindable wrapper for a member of each item when a view's model is a collection. It
 * looks in three places in turn: the per-request path dictionary in HttpContext.Items, then the
 * per-request bin of unused JSON objects keyed by the model's parsed path, then ViewData. Every
 * overload repeats that lookup and differs only in the member type its expression returns, which
 * decides whether a BindableList<P> or a BindableObject<P> comes back. The path dictionary must
 * already be stored under "_bindablePathDictionary", because each overload calls ContainsKey on it
 * without a null check.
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
        #region Collection

        /// <summary>
        /// Returns the BindableObject&lt;P&gt; wrapper for the selected member; the overloads below
        /// return BindableList&lt;P&gt; for members whose expression is typed as one of the
        /// collection interfaces or classes they name.
        /// </summary>
        public static BindableObject<P> GetBindableFor<T, P>(this HtmlHelper<ICollection<T>> htmlHelper, System.Linq.Expressions.Expression<Func<T, P>> expression)
        {
            // A missing entry, or one of another type, leaves this null, and the ContainsKey call
            // on the next line then throws NullReferenceException.
            var bindedItems = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            // The local name is preferred when the dictionary holds it, and a hit on either name
            // returns at once, so once execution gets past the next line partial is always the
            // full property name.
            var partial = bindedItems.ContainsKey(expression.GetLocalPropertyName()) ? expression.GetLocalPropertyName() : expression.GetFullPropertyName();
            // The stored IBindable is cast directly, so an entry of a different bindable type
            // throws InvalidCastException.
            if (bindedItems.ContainsKey(partial)) return (BindableObject<P>)bindedItems[partial];
            var bindableModel = htmlHelper.GetBindableForModel();
            var unUsedItems = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            // ParsedPath scopes the unused-bin key to the current model: with ParsedPath "Orders"
            // and full name "Customer.Name" the key is "Orders.Customer.Name", and with an empty
            // ParsedPath it is just "Customer.Name".
            var prefix = bindableModel.ParsedPath != String.Empty ? bindableModel.ParsedPath + "." : "";
            var key = prefix + partial;
            // The unused bin may be absent from Items, in which case this step is skipped and
            // lookup falls through to ViewData.
            if (unUsedItems != null && unUsedItems.ContainsKey(key))
            {
                // Returning through dynamic defers the conversion from DynamicJsonObject to
                // BindableObject<P> until run time, so if no such conversion applies the return
                // throws a runtime binder exception instead of failing to compile.
                dynamic unused = unUsedItems[key];
                return unused;
            }
            // ViewData keys are matched against the local property name after lowercasing both
            // sides, and FirstOrDefault takes the first key in enumeration order when several
            // differ only by case.
            var targetElement = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == expression.GetLocalPropertyName().ToLower());
            // A missing ViewData entry is reported as NullReferenceException whose message is the
            // local property name.
            if (targetElement == null) throw new NullReferenceException(expression.GetLocalPropertyName());
            var p = htmlHelper.ViewData[targetElement];
            // Casting through dynamic lets a user-defined explicit conversion on the stored
            // value's runtime type apply, which a plain cast from object would not.
            return (BindableObject<P>)(dynamic)p;
        }

        /// <summary>
        /// Same lookup as the BindableObject&lt;P&gt; overload, for members typed as
        /// ICollection&lt;P&gt;; every dictionary, bin or ViewData hit is converted to
        /// BindableList&lt;P&gt; instead.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<ICollection<T>> htmlHelper, System.Linq.Expressions.Expression<Func<T, ICollection<P>>> expression)
        {
            var bindedItems = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var partial = bindedItems.ContainsKey(expression.GetLocalPropertyName()) ? expression.GetLocalPropertyName() : expression.GetFullPropertyName();
            if (bindedItems.ContainsKey(partial)) return (BindableList<P>)bindedItems[partial];
            var bindableModel = htmlHelper.GetBindableForModel();
            var unUsedItems = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            var prefix = bindableModel.ParsedPath != String.Empty ? bindableModel.ParsedPath + "." : "";
            var key = prefix + partial;
            if (unUsedItems != null && unUsedItems.ContainsKey(key))
            {
                dynamic unused = unUsedItems[key];
                // Here the run-time conversion from the unused-bin object targets BindableList<P>.
                return unused;
            }
            var targetElement = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == expression.GetLocalPropertyName().ToLower());
            if (targetElement == null) throw new NullReferenceException(expression.GetLocalPropertyName());
            var p = htmlHelper.ViewData[targetElement];
            return (BindableList<P>)(dynamic)p;
        }

        /// <summary>
        /// Same lookup for members typed as IEnumerable&lt;P&gt;.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<ICollection<T>> htmlHelper, System.Linq.Expressions.Expression<Func<T, IEnumerable<P>>> expression)
        {
            var bindedItems = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var partial = bindedItems.ContainsKey(expression.GetLocalPropertyName()) ? expression.GetLocalPropertyName() : expression.GetFullPropertyName();
            if (bindedItems.ContainsKey(partial)) return (BindableList<P>)bindedItems[partial];
            var bindableModel = htmlHelper.GetBindableForModel();
            var unUsedItems = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            var prefix = bindableModel.ParsedPath != String.Empty ? bindableModel.ParsedPath + "." : "";
            var key = prefix + partial;
            if (unUsedItems != null && unUsedItems.ContainsKey(key))
            {
                dynamic unused = unUsedItems[key];
                return unused;
            }
            var targetElement = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == expression.GetLocalPropertyName().ToLower());
            if (targetElement == null) throw new NullReferenceException(expression.GetLocalPropertyName());
            var p = htmlHelper.ViewData[targetElement];
            return (BindableList<P>)(dynamic)p;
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
            var bindableModel = htmlHelper.GetBindableForModel();
            var unUsedItems = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            var prefix = bindableModel.ParsedPath != String.Empty ? bindableModel.ParsedPath + "." : "";
            var key = prefix + partial;
            if (unUsedItems != null && unUsedItems.ContainsKey(key))
            {
                dynamic unused = unUsedItems[key];
                return unused;
            }
            var targetElement = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == expression.GetLocalPropertyName().ToLower());
            if (targetElement == null) throw new NullReferenceException(expression.GetLocalPropertyName());
            var p = htmlHelper.ViewData[targetElement];
            return (BindableList<P>)(dynamic)p;
        }

        /// <summary>
        /// Same lookup for members typed as IList&lt;P&gt;.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<ICollection<T>> htmlHelper, System.Linq.Expressions.Expression<Func<T, IList<P>>> expression)
        {
            var bindedItems = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var partial = bindedItems.ContainsKey(expression.GetLocalPropertyName()) ? expression.GetLocalPropertyName() : expression.GetFullPropertyName();
            if (bindedItems.ContainsKey(partial)) return (BindableList<P>)bindedItems[partial];
            var bindableModel = htmlHelper.GetBindableForModel();
            var unUsedItems = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            var prefix = bindableModel.ParsedPath != String.Empty ? bindableModel.ParsedPath + "." : "";
            var key = prefix + partial;
            if (unUsedItems != null && unUsedItems.ContainsKey(key))
            {
                dynamic unused = unUsedItems[key];
                return unused;
            }
            var targetElement = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == expression.GetLocalPropertyName().ToLower());
            if (targetElement == null) throw new NullReferenceException(expression.GetLocalPropertyName());
            var p = htmlHelper.ViewData[targetElement];
            return (BindableList<P>)(dynamic)p;
        }

        /// <summary>
        /// Same lookup for members typed as List&lt;P&gt;.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<ICollection<T>> htmlHelper, System.Linq.Expressions.Expression<Func<T, List<P>>> expression)
        {
            var bindedItems = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var partial = bindedItems.ContainsKey(expression.GetLocalPropertyName()) ? expression.GetLocalPropertyName() : expression.GetFullPropertyName();
            if (bindedItems.ContainsKey(partial)) return (BindableList<P>)bindedItems[partial];
            var bindableModel = htmlHelper.GetBindableForModel();
            var unUsedItems = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            var prefix = bindableModel.ParsedPath != String.Empty ? bindableModel.ParsedPath + "." : "";
            var key = prefix + partial;
            if (unUsedItems != null && unUsedItems.ContainsKey(key))
            {
                dynamic unused = unUsedItems[key];
                return unused;
            }
            var targetElement = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == expression.GetLocalPropertyName().ToLower());
            if (targetElement == null) throw new NullReferenceException(expression.GetLocalPropertyName());
            var p = htmlHelper.ViewData[targetElement];
            return (BindableList<P>)(dynamic)p;
        }

        /// <summary>
        /// Same lookup for members typed as HashSet&lt;P&gt;, written as separate local and global
        /// checks: a local-name hit wins, then a full-name hit, then the unused bin, then ViewData.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<ICollection<T>> htmlHelper, Expression<Func<T, HashSet<P>>> expression)
        {
            IDictionary<string, IBindable> pathDictionary = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var propertyName = ReflectionUtils.GetLocalPropertyName(expression);
            //Local check
            if (pathDictionary.ContainsKey(propertyName))
            {
                return (BindableList<P>)pathDictionary[propertyName];
            }
            //Global check
            var globalPropertyName = ReflectionUtils.GetFullPropertyName(expression);
            if (pathDictionary.ContainsKey(globalPropertyName))
            {
                return (BindableList<P>)pathDictionary[globalPropertyName];
            }

            var bindableModel = GetBindableForModel<T>(htmlHelper);

            var unusedBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;

            // The full property name is used directly, which matches the key the other overloads
            // build, since they also reach this step only after the local name has missed.
            string path = bindableModel.ParsedPath != string.Empty ? bindableModel.ParsedPath + "." + globalPropertyName : globalPropertyName;

            if (unusedBin != null && unusedBin.ContainsKey(path))
            {
                dynamic o = unusedBin[path];
                // The conversion from the dynamic value to BindableList<P> happens at run time on
                // this assignment.
                BindableList<P> list = o;
                return list;
            }


            var data = (htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == propertyName.ToLower()));

            // As in the other overloads, the exception message is the local property name.
            if (data == null) throw new NullReferenceException(propertyName);

            // Holding the ViewData value as dynamic makes the cast below a run-time conversion, as
            // in the other overloads.
            dynamic value = htmlHelper.ViewData[data];

            BindableList<P> bindableList = (BindableList<P>)value;
            return bindableList;

        }

        #endregion Collection
    }
}
