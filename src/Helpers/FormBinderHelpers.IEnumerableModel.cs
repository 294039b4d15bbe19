/*
 * Resolves, for a view whose model is a sequence of items, the bindable wrapper behind one
 * property of the item type, chosen by a lambda. There is one overload for a single value and one
 * for each collection shape (ICollection, IEnumerable, ISet, IList, List, HashSet). All of them
 * run the same lookup chain over per-request state in HttpContext.Items. They try the path
 * registry under the local name and then the full property name, then the leftover parsed objects
 * keyed by the model's parsed path plus the full name, and last ViewData matched by name without
 * regard to case. The first source that holds the name supplies the result, so anything registered
 * earlier in the request beats view data.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Mvc;
using Forms.FormBinders;
using Forms.Reflection;
using System.Collections;

namespace Forms.Mvc.Helpers
{
    public static partial class FormBinderHelpers
    {

        /// <summary>
        /// Single-value overload, which returns a BindableObject. The other overloads differ only
        /// in the collection type of the selected property and return a BindableList of its element
        /// type.
        /// </summary>
        public static BindableObject<P> GetBindableFor<T, P>(this HtmlHelper<IEnumerable<T>> htmlHelper, Expression<Func<T, P>> expression)
        {
            // The registry is read without a null check, so it must already be in Items; a request
            // that never stored it fails at the first ContainsKey call.
            IDictionary<string, IBindable> pathDictionary = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var propertyName = ReflectionUtils.GetLocalPropertyName(expression);
            //Local check
            if (pathDictionary.ContainsKey(propertyName))
            {
                // The explicit cast throws InvalidCastException when the entry under this name is
                // some other bindable type, rather than falling through to the next source.
                return (BindableObject<P>)pathDictionary[propertyName];
            }
            //Global check
            var globalPropertyName = ReflectionUtils.GetFullPropertyName(expression);
            // This is tried only after the local name misses, so an entry under the local name
            // shadows one under the full name.
            if (pathDictionary.ContainsKey(globalPropertyName))
            {
                return (BindableObject<P>)pathDictionary[globalPropertyName];
            }

            // The model's bindable list is fetched here only for its ParsedPath, which prefixes
            // the leftover-bin key.
            var bindableModel = GetBindableForModel<T>(htmlHelper);

            // Unlike the registry, this bin may be absent; the null check below then goes straight
            // to view data.
            var unusedBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;

            // Joins the model's parsed path and the full property name with a dot. For example,
            // ParsedPath "Orders" and name "Lines" give "Orders.Lines", and an empty ParsedPath
            // leaves just "Lines".
            string path = bindableModel.ParsedPath != string.Empty ? bindableModel.ParsedPath + "." + globalPropertyName : globalPropertyName;

            if (unusedBin != null && unusedBin.ContainsKey(path))
            {
                dynamic o = unusedBin[path];
                // Assigning a dynamic value to a typed local defers the conversion to run time,
                // against the stored object's actual type; without a usable conversion this throws
                // a runtime binder exception.
                BindableObject<P> obj = o;
                return obj;
            }


            // Both sides are lowercased, so a local name "lines" finds a key "Lines"; with several
            // such keys, the first in enumeration order wins. The match uses the local name, not
            // the full name used for the bin.
            var data = (htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == propertyName.ToLower()));

            // This is reached only when no source holds the name; the exception message carries
            // the local property name.
            if (data == null) throw new NullReferenceException(propertyName);

            dynamic value = htmlHelper.ViewData[data];


            // The cast is applied to a dynamic value, so it is checked at run time against
            // whatever object view data holds.
            BindableObject<P> bindableObject = (BindableObject<P>)value;
            return bindableObject;
        }

        /// <summary>
        /// Same chain as the single-value overload, for a property declared as ICollection; every
        /// source must yield a BindableList of the element type.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<IEnumerable<T>> htmlHelper, Expression<Func<T, ICollection<P>>> expression)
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

            // Same key rule as in the single-value overload: the parsed path and the full name are
            // joined with a dot, or the bare full name is used when the path is empty.
            string path = bindableModel.ParsedPath != string.Empty ? bindableModel.ParsedPath + "." + globalPropertyName : globalPropertyName;

            if (unusedBin != null && unusedBin.ContainsKey(path))
            {
                dynamic o = unusedBin[path];
                // The conversion to BindableList is resolved at run time from the leftover
                // object's actual type.
                BindableList<P> list = o;
                return list;
            }


            // A case-insensitive search of view data by the local name is the last resort before
            // throwing.
            var data = (htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == propertyName.ToLower()));

            if (data == null) throw new NullReferenceException(propertyName);

            dynamic value = htmlHelper.ViewData[data];


            BindableList<P> bindableList = (BindableList<P>)value;
            return bindableList;
        }

        /// <summary>
        /// The compiler picks the overload whose collection type best matches the property's
        /// declared type, so this one serves properties declared as IEnumerable.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<IEnumerable<T>> htmlHelper, Expression<Func<T, IEnumerable<P>>> expression)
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

            // The parent path comes from the model's bindable list, so nested item properties are
            // keyed under it in the leftover bin.
            string path = bindableModel.ParsedPath != string.Empty ? bindableModel.ParsedPath + "." + globalPropertyName : globalPropertyName;

            if (unusedBin != null && unusedBin.ContainsKey(path))
            {
                dynamic o = unusedBin[path];
                BindableList<P> list = o;
                return list;
            }


            var data = (htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == propertyName.ToLower()));

            if (data == null) throw new NullReferenceException(propertyName);

            dynamic value = htmlHelper.ViewData[data];


            BindableList<P> bindableList = (BindableList<P>)value;
            return bindableList;
        }

        /// <summary>
        /// Overload for ISet properties; a set still resolves to a BindableList, not a set-shaped
        /// wrapper.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<IEnumerable<T>> htmlHelper, Expression<Func<T, ISet<P>>> expression)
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

            string path = bindableModel.ParsedPath != string.Empty ? bindableModel.ParsedPath + "." + globalPropertyName : globalPropertyName;

            // A missing bin and a missing key both fall through to the view-data lookup.
            if (unusedBin != null && unusedBin.ContainsKey(path))
            {
                dynamic o = unusedBin[path];
                BindableList<P> list = o;
                return list;
            }


            var data = (htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == propertyName.ToLower()));

            if (data == null) throw new NullReferenceException(propertyName);

            dynamic value = htmlHelper.ViewData[data];


            BindableList<P> bindableList = (BindableList<P>)value;
            return bindableList;
        }

        /// <summary>
        /// Overload for IList properties; the body is identical to the other list-returning
        /// overloads.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<IEnumerable<T>> htmlHelper, Expression<Func<T, IList<P>>> expression)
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

            string path = bindableModel.ParsedPath != string.Empty ? bindableModel.ParsedPath + "." + globalPropertyName : globalPropertyName;

            if (unusedBin != null && unusedBin.ContainsKey(path))
            {
                dynamic o = unusedBin[path];
                BindableList<P> list = o;
                return list;
            }


            // The first key equal to the local name ignoring case is used; any later matches are
            // ignored.
            var data = (htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == propertyName.ToLower()));

            if (data == null) throw new NullReferenceException(propertyName);

            dynamic value = htmlHelper.ViewData[data];


            BindableList<P> bindableList = (BindableList<P>)value;
            return bindableList;
        }
        /// <summary>
        /// Overload for properties whose declared type is the concrete List class.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<IEnumerable<T>> htmlHelper, Expression<Func<T, List<P>>> expression)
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

            // With ParsedPath "Orders" and full name "Items", the bin key is "Orders.Items"; an
            // empty parent path makes it just "Items".
            string path = bindableModel.ParsedPath != string.Empty ? bindableModel.ParsedPath + "." + globalPropertyName : globalPropertyName;

            if (unusedBin != null && unusedBin.ContainsKey(path))
            {
                dynamic o = unusedBin[path];
                BindableList<P> list = o;
                return list;
            }


            var data = (htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == propertyName.ToLower()));

            // Failing every source ends in NullReferenceException named by the local property, not
            // in a null return.
            if (data == null) throw new NullReferenceException(propertyName);

            dynamic value = htmlHelper.ViewData[data];


            BindableList<P> bindableList = (BindableList<P>)value;
            return bindableList;
        }

        /// <summary>
        /// Resolves the binding list for a set-valued property of each item. It tries four sources
        /// in a fixed order: the request registry under the local name, the registry under the full
        /// name, the leftover parsed items under the parent path, and view data. The first match
        /// wins.
        /// </summary>
        public static BindableList<P> GetBindableFor<T,P>(this HtmlHelper<IEnumerable<T>> htmlHelper, Expression<Func<T, HashSet<P>>> expression)
        {
            // As in the other overloads, the registry is assumed present in Items; only the
            // leftover bin below is null-checked.
            IDictionary<string, IBindable> bindable = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var localname = ReflectionUtils.GetLocalPropertyName(expression);

            // A local-name hit returns before the full name is computed.
            if (bindable.ContainsKey(localname))
                return (BindableList<P>)bindable[localname];

            var name = ReflectionUtils.GetFullPropertyName(expression);

            if (bindable.ContainsKey(name))
                return (BindableList<P>)bindable[name];

            // The parent list supplies the ParsedPath used as a prefix for the leftover-bin key.
            BindableList<T> parent = GetBindableForModel<T>(htmlHelper);
            IDictionary<string, DynamicJsonObject> binnedItems = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            string fullPath = parent.ParsedPath != string.Empty ? parent.ParsedPath + "." + name : name;

            // The result is returned through dynamic, so the conversion to the declared return
            // type happens at run time, as the typed assignments in the other overloads do.
            if (binnedItems != null && binnedItems.ContainsKey(fullPath))
                return (dynamic)binnedItems[fullPath];

            var viewDataKey = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localname.ToLower());
            if (viewDataKey == null) throw new NullReferenceException(localname);
            // The value is passed through dynamic before the cast, so any conversion defined on
            // the stored object's runtime type is applied first; if none fits, the conversion
            // throws at run time.
            return (BindableList<P>)(dynamic)htmlHelper.ViewData[viewDataKey];
        }
    }
}
