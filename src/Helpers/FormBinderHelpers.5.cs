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
        /// Resolves the bindable list for a set-typed property. Sources are tried in a fixed order:
        /// the request's path map under the local name, then the full name, then the unused bin
        /// under the model-prefixed path, then view data. The first hit wins, so moving a step
        /// changes which object a view gets when several sources hold the same property.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<ICollection<T>> htmlHelper, Expression<Func<T, HashSet<P>>> expression)
        {
            IDictionary<string, IBindable> pathDictionary = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var propertyName = ReflectionUtils.GetLocalPropertyName(expression);
            //Local check
            if (pathDictionary.ContainsKey(propertyName))
            {
                // The map stores IBindable, and the cast assumes the entry registered under this
                // name is a BindableList<P>. An entry of another type throws InvalidCastException.
                return (BindableList<P>)pathDictionary[propertyName];
            }
            //Global check
            var globalPropertyName = ReflectionUtils.GetFullPropertyName(expression);
            if (pathDictionary.ContainsKey(globalPropertyName))
            {
                return (BindableList<P>)pathDictionary[globalPropertyName];
            }

            // The model's bindable is only needed to build the bin path. It is looked up only
            // after both map checks miss.
            var bindableModel = GetBindableForModel<T>(htmlHelper);

            var unusedBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;

            // The unused bin is keyed by the full path from the root model. With ParsedPath
            // "Orders" and global name "Items", the key is "Orders.Items". An empty ParsedPath
            // means the model is the root, so the key is just "Items" with no leading dot.
            string path = bindableModel.ParsedPath != string.Empty ? bindableModel.ParsedPath + "." + globalPropertyName : globalPropertyName;

            // The bin may be absent from the request items. In that case this step is skipped and
            // the view data is tried.
            if (unusedBin != null && unusedBin.ContainsKey(path))
            {
                dynamic o = unusedBin[path];
                // Assigning a dynamic to a typed local makes the conversion bind at run time. If
                // the stored object cannot convert to BindableList<P>, a RuntimeBinderException is
                // thrown here.
                BindableList<P> list = o;
                return list;
            }


            // View data is matched on the local name, ignoring case. If two keys differ only in
            // case, the first one the key enumeration yields is used.
            var data = (htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == propertyName.ToLower()));

            // Reaching this point means no source knows the property. The exception message
            // carries the property name so the failing expression can be identified.
            if (data == null) throw new NullReferenceException(propertyName);

            dynamic value = htmlHelper.ViewData[data];

            // This cast is also bound at run time. A view data entry of another type throws here
            // rather than returning null.
            BindableList<P> bindableList = (BindableList<P>)value;
            return bindableList;

        }

        /// <summary>
        /// Single-value overload. It follows the same lookup order as the list overloads but
        /// returns BindableObject&lt;P&gt;. The casts below throw if the stored entry is a list or
        /// holds another P.
        /// </summary>
        public static BindableObject<P> GetBindableFor<T, P>(this HtmlHelper<IEnumerable<T>> htmlHelper, Expression<Func<T, P>> expression)
        {
            IDictionary<string, IBindable> pathDictionary = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var propertyName = ReflectionUtils.GetLocalPropertyName(expression);
            //Local check
            if (pathDictionary.ContainsKey(propertyName))
            {
                return (BindableObject<P>)pathDictionary[propertyName];
            }
            //Global check
            var globalPropertyName = ReflectionUtils.GetFullPropertyName(expression);
            if (pathDictionary.ContainsKey(globalPropertyName))
            {
                return (BindableObject<P>)pathDictionary[globalPropertyName];
            }

            var bindableModel = GetBindableForModel<T>(htmlHelper);

            var unusedBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;

            // Same path rule as for lists: ParsedPath "Orders" and name "Customer" give
            // "Orders.Customer".
            string path = bindableModel.ParsedPath != string.Empty ? bindableModel.ParsedPath + "." + globalPropertyName : globalPropertyName;

            if (unusedBin != null && unusedBin.ContainsKey(path))
            {
                dynamic o = unusedBin[path];
                // Run-time conversion from the bin entry; a failed conversion throws a
                // RuntimeBinderException.
                BindableObject<P> obj = o;
                return obj;
            }


            // Case-insensitive match on the local name; the first matching key wins.
            var data = (htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == propertyName.ToLower()));

            if (data == null) throw new NullReferenceException(propertyName);

            dynamic value = htmlHelper.ViewData[data];


            BindableObject<P> bindableObject = (BindableObject<P>)value;
            return bindableObject;
        }

        /// <summary>
        /// ICollection&lt;P&gt; overload; the lookup order and failure behaviour match the HashSet
        /// overload.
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
        /// IEnumerable&lt;P&gt; overload. The compiler prefers a more specific overload when the
        /// property type matches one, so this one serves the remaining enumerable properties.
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
        /// ISet&lt;P&gt; overload; same lookup order, returning BindableList&lt;P&gt;.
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
        /// IList&lt;P&gt; overload; same lookup order, returning BindableList&lt;P&gt;.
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


            var data = (htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == propertyName.ToLower()));

            if (data == null) throw new NullReferenceException(propertyName);

            dynamic value = htmlHelper.ViewData[data];


            BindableList<P> bindableList = (BindableList<P>)value;
            return bindableList;
        }
        /// <summary>
        /// List&lt;P&gt; overload; same lookup order, returning BindableList&lt;P&gt;.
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
    }
}
