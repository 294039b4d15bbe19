using Forms.FormBinders;
using Forms.Reflection;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Mvc;

namespace Forms.Mvc.Helpers
{
    public static partial class FormBinderHelpers
    {
        /// <summary>
        /// Resolves the bindable list for a HashSet-typed property of each item when the view's
        /// model is a HashSet. Sources are tried in a fixed order: bound paths by local name, then
        /// by full name, then unused submitted data, then the view's own data. The first hit wins,
        /// so an entry under the local name hides one under the full name.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<HashSet<T>> htmlHelper, Expression<Func<T, HashSet<P>>> expression)
        {
            // This method only checks this dictionary for null where it reads the unused bin, not
            // here.
            var pathDictionary = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<String, IBindable>;
            var localname = ReflectionUtils.GetLocalPropertyName(expression);
            // The local name is tried first, so nested views can register a short key that takes
            // precedence over the full path.
            if (pathDictionary.ContainsKey(localname))
            {
                return (BindableList<P>)pathDictionary[localname];
            }
            var fullName = ReflectionUtils.GetFullPropertyName(expression);
            if (pathDictionary.ContainsKey(fullName))
            {
                return (BindableList<P>)pathDictionary[fullName];
            }

            // The unused bin is keyed by the model's parsed path joined with the full property
            // name, so the model is needed to build that key.
            var model = htmlHelper.GetBindableForModel();
            var unusedBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<String, DynamicJsonObject>;
            // Joins the paths with a dot only when the model has a path. For example, ParsedPath
            // "Orders[0]" and fullName "Lines" give "Orders[0].Lines". An empty ParsedPath gives
            // just "Lines".
            var propertyName = model.ParsedPath != "" ? model.ParsedPath + "." + fullName : fullName;

            if (unusedBin != null && unusedBin.ContainsKey(propertyName))
            {
                // Returning a dynamic value makes the conversion to the return type happen at run
                // time. If the stored object cannot convert, the call fails then rather than at
                // compile time.
                dynamic propValue = unusedBin[propertyName];
                return propValue;
            }

            // View data keys are matched to the local name ignoring case. The first matching key
            // in enumeration order is used.
            var key = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localname.ToLower());
            // If no source holds the property, this throws with the local name as the message, so
            // the caller can see which property was not found.
            if (key == null) throw new NullReferenceException(localname);
            dynamic value = htmlHelper.ViewData[key];
            // A null entry in view data casts to null. An entry of another type throws an invalid
            // cast.
            return (BindableList<P>)value;
        }

        /// <summary>
        /// Same lookup order as the list overloads, but for a single value of each item in a
        /// read-only collection model. It yields a BindableObject rather than a BindableList.
        /// </summary>
        public static BindableObject<P> GetBindableFor<T, P>(this HtmlHelper<IReadOnlyCollection<T>> htmlHelper, Expression<Func<T, P>> expression)
        {
            var pathDictionary = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<String, IBindable>;
            var localname = ReflectionUtils.GetLocalPropertyName(expression);
            if (pathDictionary.ContainsKey(localname))
            {
                return (BindableObject<P>)pathDictionary[localname];
            }
            var fullName = ReflectionUtils.GetFullPropertyName(expression);
            if (pathDictionary.ContainsKey(fullName))
            {
                return (BindableObject<P>)pathDictionary[fullName];
            }

            var model = htmlHelper.GetBindableForModel();
            var unusedBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<String, DynamicJsonObject>;
            var propertyName = model.ParsedPath != "" ? model.ParsedPath + "." + fullName : fullName;

            if (unusedBin != null && unusedBin.ContainsKey(propertyName))
            {
                dynamic propValue = unusedBin[propertyName];
                return propValue;
            }

            var key = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localname.ToLower());
            if (key == null) throw new NullReferenceException(localname);
            dynamic value = htmlHelper.ViewData[key];
            return (BindableObject<P>)value;
        }

        /// <summary>
        /// Overload for ICollection properties. The lookup order and failure behaviour match the
        /// HashSet version.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<IReadOnlyCollection<T>> htmlHelper, Expression<Func<T, ICollection<P>>> expression)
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

            var model = htmlHelper.GetBindableForModel();
            var unusedBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<String, DynamicJsonObject>;
            var propertyName = model.ParsedPath != "" ? model.ParsedPath + "." + fullName : fullName;

            if (unusedBin != null && unusedBin.ContainsKey(propertyName))
            {
                dynamic propValue = unusedBin[propertyName];
                return propValue;
            }

            var key = htmlHelper.ViewData.Keys.FirstOrDefault(f=>f.ToLower() == localname.ToLower());
            if (key == null) throw new NullReferenceException(localname);
            dynamic value = htmlHelper.ViewData[key];
            return (BindableList<P>)value;
        }

        /// <summary>
        /// Overload for IEnumerable properties. Overload resolution prefers the more specific
        /// collection overloads when the property type allows it.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<IReadOnlyCollection<T>> htmlHelper, Expression<Func<T, IEnumerable<P>>> expression)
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

            var model = htmlHelper.GetBindableForModel();
            var unusedBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<String, DynamicJsonObject>;
            var propertyName = model.ParsedPath != "" ? model.ParsedPath + "." + fullName : fullName;

            if (unusedBin != null && unusedBin.ContainsKey(propertyName))
            {
                dynamic propValue = unusedBin[propertyName];
                return propValue;
            }

            var key = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localname.ToLower());
            if (key == null) throw new NullReferenceException(localname);
            dynamic value = htmlHelper.ViewData[key];
            return (BindableList<P>)value;
        }

        /// <summary>
        /// Overload for ISet properties. Sets are still handed back as a BindableList.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<IReadOnlyCollection<T>> htmlHelper, Expression<Func<T, ISet<P>>> expression)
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

            var model = htmlHelper.GetBindableForModel();
            var unusedBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<String, DynamicJsonObject>;
            var propertyName = model.ParsedPath != "" ? model.ParsedPath + "." + fullName : fullName;

            if (unusedBin != null && unusedBin.ContainsKey(propertyName))
            {
                dynamic propValue = unusedBin[propertyName];
                return propValue;
            }

            var key = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localname.ToLower());
            if (key == null) throw new NullReferenceException(localname);
            dynamic value = htmlHelper.ViewData[key];
            return (BindableList<P>)value;
        }

        /// <summary>
        /// Overload for IList properties. The lookup order and failure behaviour match the other
        /// overloads.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<IReadOnlyCollection<T>> htmlHelper, Expression<Func<T, IList<P>>> expression)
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

            var model = htmlHelper.GetBindableForModel();
            var unusedBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<String, DynamicJsonObject>;
            var propertyName = model.ParsedPath != "" ? model.ParsedPath + "." + fullName : fullName;

            if (unusedBin != null && unusedBin.ContainsKey(propertyName))
            {
                dynamic propValue = unusedBin[propertyName];
                return propValue;
            }

            var key = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localname.ToLower());
            if (key == null) throw new NullReferenceException(localname);
            dynamic value = htmlHelper.ViewData[key];
            return (BindableList<P>)value;
        }

        /// <summary>
        /// Overload for List properties. The lookup order and failure behaviour match the other
        /// overloads.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<IReadOnlyCollection<T>> htmlHelper, Expression<Func<T, List<P>>> expression)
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

            var model = htmlHelper.GetBindableForModel();
            var unusedBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<String, DynamicJsonObject>;
            var propertyName = model.ParsedPath != "" ? model.ParsedPath + "." + fullName : fullName;

            if (unusedBin != null && unusedBin.ContainsKey(propertyName))
            {
                dynamic propValue = unusedBin[propertyName];
                return propValue;
            }

            var key = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localname.ToLower());
            if (key == null) throw new NullReferenceException(localname);
            dynamic value = htmlHelper.ViewData[key];
            return (BindableList<P>)value;
        }
    }
}
