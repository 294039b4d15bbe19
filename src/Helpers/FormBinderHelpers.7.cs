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
        #region BindForForm

       /// <summary>
       /// Resolves the bindable for a HashSet property of an item in a list model. The request
       /// registry is tried first, then unused posted data, then view data, and the first hit wins.
       /// If none matches, it throws.
       /// </summary>
       public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<IList<T>> htmlHelper, Expression<Func<T, HashSet<P>>> expression)
        {
            // Precondition: HttpContext.Items must hold this registry as an IDictionary<string,
            // IBindable> before the view renders. The "as" cast yields null for a missing or
            // differently typed entry, and ContainsKey is then called on it.
            var pathDictionary = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var localName = ReflectionUtils.GetLocalPropertyName(expression);
            // The local name is tried before the full name. A registry entry under the local name
            // therefore shadows one under the full name.
            if (pathDictionary.ContainsKey(localName))
            {
                // A direct cast. An entry under this key that is not a BindableList<P> throws
                // InvalidCastException rather than falling through to the later sources.
                return (BindableList<P>)pathDictionary[localName];
            }
            var fullName = ReflectionUtils.GetFullPropertyName(expression);
            if (pathDictionary.ContainsKey(fullName))
            {
                return (BindableList<P>)pathDictionary[fullName];
            }

            var bindableModel = htmlHelper.GetBindableForModel();
            var unusedBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            // Keys in the unused bin are prefixed with the model's parsed path. For example, path
            // "Orders" and full name "Lines" give "Orders.Lines". An empty path gives just
            // "Lines", with no leading dot.
            var dictionaryKey = bindableModel.ParsedPath != string.Empty ? bindableModel.ParsedPath + "." + fullName : fullName;
            // The bin is optional. When it is absent or lacks the key, lookup moves on to view
            // data.
            if (unusedBin != null && unusedBin.ContainsKey(dictionaryKey))
            {
                // Holding the entry as dynamic defers the conversion below to run time.
                dynamic dynamicJson = unusedBin[dictionaryKey];
                // The conversion from the stored object to BindableList<P> is bound at run time.
                // If no conversion exists for that runtime type, the failure surfaces only when
                // this line runs.
                BindableList<P> item = dynamicJson;
                return item;
            }
            else
            {
                // View data keys are compared case-insensitively via ToLower, and only the local
                // name is used. If several keys differ only in case, the first one enumerated is
                // taken. With no match, a NullReferenceException is thrown, carrying the local
                // name as its message.
                var propertyName = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localName.ToLower())
                    ?? throw new NullReferenceException(localName);
                // Read as dynamic so the cast below can apply a conversion defined on the value's
                // runtime type, not only a reference cast.
                dynamic viewData = htmlHelper.ViewData[propertyName];
                var base64 = (BindableList<P>)viewData;
                return base64;
            }
        }
        /// <summary>
        /// Set-model overload for a single non-collection property. It runs the same lookup order
        /// as the list overloads but returns a BindableObject&lt;P&gt;.
        /// </summary>
        public static BindableObject<P> GetBindableFor<T, P>(this HtmlHelper<ISet<T>> htmlHelper, Expression<Func<T, P>> expression)
        {
            // Same precondition as the other overloads: the registry must already be in
            // HttpContext.Items.
            var pathDictionary = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            var localName = ReflectionUtils.GetLocalPropertyName(expression);
            if (pathDictionary.ContainsKey(localName))
            {
                return (BindableObject<P>)pathDictionary[localName];
            }
            var fullName = ReflectionUtils.GetFullPropertyName(expression);
            if (pathDictionary.ContainsKey(fullName))
            {
                return (BindableObject<P>)pathDictionary[fullName];
            }

            var bindableModel = htmlHelper.GetBindableForModel();
            var unusedBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            // Same key rule: the parsed path plus "." plus the full name, or the full name alone
            // when the path is empty.
            var dictionaryKey = bindableModel.ParsedPath != string.Empty ? bindableModel.ParsedPath + "." + fullName : fullName;
            if (unusedBin != null && unusedBin.ContainsKey(dictionaryKey))
            {
                dynamic dynamicJson = unusedBin[dictionaryKey];
                BindableObject<P> item = dynamicJson;
                return item;
            }
            else
            {
                // Case-insensitive match on the local name only. It throws with that name when no
                // key matches.
                var propertyName = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localName.ToLower())
                    ?? throw new NullReferenceException(localName);
                dynamic viewData = htmlHelper.ViewData[propertyName];
                var base64 = (BindableObject<P>)viewData;
                return base64;
            }
        }
        /// <summary>
        /// Set-model overload for ICollection&lt;P&gt; properties. The overloads differ only in the
        /// declared property type, so the compiler picks one from the expression's return type.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<ISet<T>> htmlHelper, Expression<Func<T, ICollection<P>>> expression)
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
                var propertyName = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localName.ToLower())
                    ?? throw new NullReferenceException(localName);
                dynamic viewData = htmlHelper.ViewData[propertyName];
                var base64 = (BindableList<P>)viewData;
                return base64;
            }
        }
        /// <summary>
        /// Set-model overload for IEnumerable&lt;P&gt; properties. It returns a
        /// BindableList&lt;P&gt; just as the collection overloads do.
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
                var propertyName = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localName.ToLower())
                    ?? throw new NullReferenceException(localName);
                dynamic viewData = htmlHelper.ViewData[propertyName];
                var base64 = (BindableList<P>)viewData;
                return base64;
            }
        }
        /// <summary>
        /// Set-model overload for ISet&lt;P&gt; properties. Even for set-typed properties, the
        /// result is a BindableList&lt;P&gt;.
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
            var dictionaryKey = bindableModel.ParsedPath != string.Empty ? bindableModel.ParsedPath + "." + fullName : fullName;
            if (unusedBin != null && unusedBin.ContainsKey(dictionaryKey))
            {
                dynamic dynamicJson = unusedBin[dictionaryKey];
                BindableList<P> item = dynamicJson;
                return item;
            }
            else
            {
                var propertyName = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localName.ToLower())
                    ?? throw new NullReferenceException(localName);
                dynamic viewData = htmlHelper.ViewData[propertyName];
                var base64 = (BindableList<P>)viewData;
                return base64;
            }
        }
        /// <summary>
        /// Set-model overload for IList&lt;P&gt; properties, with the same lookup order and failure
        /// behavior.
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
            if (unusedBin != null && unusedBin.ContainsKey(dictionaryKey))
            {
                dynamic dynamicJson = unusedBin[dictionaryKey];
                BindableList<P> item = dynamicJson;
                return item;
            }
            else
            {
                var propertyName = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localName.ToLower())
                    ?? throw new NullReferenceException(localName);
                dynamic viewData = htmlHelper.ViewData[propertyName];
                var base64 = (BindableList<P>)viewData;
                return base64;
            }
        }
        /// <summary>
        /// Set-model overload for List&lt;P&gt; properties. A property typed exactly as
        /// List&lt;P&gt; binds here rather than to the interface overloads.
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
                var propertyName = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localName.ToLower())
                    ?? throw new NullReferenceException(localName);
                dynamic viewData = htmlHelper.ViewData[propertyName];
                var base64 = (BindableList<P>)viewData;
                return base64;
            }
        }    
        #endregion

    }
}
