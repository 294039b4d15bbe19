/*
 * Resolves bindable wrappers for properties of the items in a view whose model is a read-only
 * collection. Every overload follows the same lookup chain. It checks the per-request path
 * dictionary under the local name and then the full name. Next it checks the per-request bin of
 * unused entries under the model's parsed path joined to the full name. Last it does a
 * case-insensitive ViewData lookup. Both request dictionaries are read from HttpContext.Items, so
 * whatever runs before rendering must put them there under these exact keys.
 */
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
        /// Returns the single-value wrapper for a scalar property of T. The first source that holds
        /// the name wins, and a stored value of another type fails at the cast rather than falling
        /// through to the next source.
        /// </summary>
        public static BindableObject<P> GetBindableFor<T, P>(this HtmlHelper<IReadOnlyCollection<T>> htmlHelper, Expression<Func<T, P>> expression)
        {
            // The `as` cast gives null when the Items entry is missing or of another type, and the
            // ContainsKey call below then throws, so this dictionary has to be present for any
            // lookup to work.
            var pathDictionary = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<String, IBindable>;
            var localname = ReflectionUtils.GetLocalPropertyName(expression);
            // The local name is tried before the full name, so an entry stored under the local
            // name shadows one stored under the full path.
            if (pathDictionary.ContainsKey(localname))
            {
                return (BindableObject<P>)pathDictionary[localname];
            }
            var fullName = ReflectionUtils.GetFullPropertyName(expression);
            if (pathDictionary.ContainsKey(fullName))
            {
                return (BindableObject<P>)pathDictionary[fullName];
            }

            // The model wrapper is fetched only when neither path-dictionary key matched; its
            // ParsedPath scopes the bin lookup below.
            var model = htmlHelper.GetBindableForModel();
            var unusedBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<String, DynamicJsonObject>;
            // For example, ParsedPath "Orders" with fullName "Lines" gives "Orders.Lines", while
            // an empty ParsedPath leaves just "Lines".
            var propertyName = model.ParsedPath != "" ? model.ParsedPath + "." + fullName : fullName;

            // Unlike the path dictionary, the unused bin may be absent, and a null bin simply
            // skips to ViewData.
            if (unusedBin != null && unusedBin.ContainsKey(propertyName))
            {
                dynamic propValue = unusedBin[propertyName];
                // Returning a dynamic value makes the conversion from DynamicJsonObject to the
                // declared return type happen at runtime, so an entry that cannot convert throws
                // here.
                return propValue;
            }

            // Both sides are lower-cased, so "Name" matches a "name" key; when several keys differ
            // only by case, the first one in key order is used.
            var key = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localname.ToLower());
            // A missing key is reported as NullReferenceException carrying the local name, not as
            // a KeyNotFoundException.
            if (key == null) throw new NullReferenceException(localname);
            dynamic value = htmlHelper.ViewData[key];
            // Going through dynamic defers the cast to runtime, so a ViewData value of the wrong
            // type raises an invalid-cast error at this point.
            return (BindableObject<P>)value;
        }

        /// <summary>
        /// The ICollection&lt;P&gt; counterpart follows the same chain, but every hit is cast to
        /// BindableList&lt;P&gt;, so list-typed properties need a list wrapper in each source.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<IReadOnlyCollection<T>> htmlHelper, Expression<Func<T, ICollection<P>>> expression)
        {
            var pathDictionary = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<String, IBindable>;
            var localname = ReflectionUtils.GetLocalPropertyName(expression);
            if (pathDictionary.ContainsKey(localname))
            {
                // An entry registered under this name that is not a BindableList<P> throws here
                // instead of letting the later sources be tried.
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
                // As in the scalar overload, the bin entry is converted at runtime to
                // BindableList<P>.
                return propValue;
            }

            var key = htmlHelper.ViewData.Keys.FirstOrDefault(f=>f.ToLower() == localname.ToLower());
            if (key == null) throw new NullReferenceException(localname);
            dynamic value = htmlHelper.ViewData[key];
            return (BindableList<P>)value;
        }

        /// <summary>
        /// This overload covers properties declared as IEnumerable&lt;P&gt;, and its lookup order
        /// and failure behaviour are the same as the ICollection&lt;P&gt; overload.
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

            // When the local name is absent from all three sources, this is where the exception
            // surfaces.
            var key = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localname.ToLower());
            if (key == null) throw new NullReferenceException(localname);
            dynamic value = htmlHelper.ViewData[key];
            return (BindableList<P>)value;
        }

        /// <summary>
        /// This overload handles ISet&lt;P&gt; properties, and the result is still a
        /// BindableList&lt;P&gt;, so set-typed properties share the list wrapper.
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
        /// This overload handles IList&lt;P&gt; properties and gives the same result as the other
        /// collection overloads.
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
        /// This overload handles List&lt;P&gt; properties, and the lookup chain is the same as in
        /// the other list overloads.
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

        /// <summary>
        /// Returns the bound list for a HashSet property of the collection's items. The compiler
        /// picks the overload from the property's declared type, so a HashSet&lt;P&gt; property
        /// lands here.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<IReadOnlyCollection<T>> htmlHelper, Expression<Func<T, HashSet<P>>> expression)
        {
            // The body matches the other list overloads: the local name comes first, then the full
            // name, then the unused bin, then ViewData.
            var dict = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;

            var localName = Forms.Reflection.ReflectionUtils.GetLocalPropertyName(expression);

            // A cast failure here stops the lookup and throws, just as in the sibling overloads.
            if (dict.ContainsKey(localName)) return (BindableList<P>)dict[localName];

            var name = Forms.Reflection.ReflectionUtils.GetFullPropertyName(expression);
            if (dict.ContainsKey(name)) return (BindableList<P>)dict[name];

            // Calling the extension as a static method resolves the same model wrapper as
            // htmlHelper.GetBindableForModel().
            var bindableModel = GetBindableForModel(htmlHelper);

            var bin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            // Comparing with string.Empty gives the same result as comparing with "", so the bin
            // keys here match the ones built by the other overloads.
            string id = bindableModel.ParsedPath != string.Empty ? $"{bindableModel.ParsedPath}.{name}" : name;
            // The else branch runs only when the bin is absent or lacks the key.
            if (bin != null && bin.ContainsKey(id))
            {
                dynamic model = bin[id];
                return model;
            }
            else
            {
                // The fallback uses the same case-insensitive first-match rule as the other
                // overloads.
                var key = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localName.ToLower());

                if (key == null)
                    throw new NullReferenceException(localName);

                dynamic model = htmlHelper.ViewData[key];


                // The runtime cast to BindableList<P> throws if ViewData holds some other type
                // under this key.
                return (BindableList<P>)model;
            }
        }
    }
}
