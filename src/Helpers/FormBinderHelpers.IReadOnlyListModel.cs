/*
 * Extension methods that, for a view whose model is a read-only list, turn a property-selecting
 * lambda into the matching bindable wrapper. Every overload runs the same lookup chain: the
 * per-request path dictionary in HttpContext.Items, first by local name and then by full name;
 * then the per-request unused-bindable bin, keyed by the parent model's ParsedPath joined to the
 * full name; and last a case-insensitive ViewData key match on the local name. The overloads
 * differ only in the property's collection type, so that P is inferred as the element type and a
 * BindableList<P> comes back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Web.Mvc;
using Forms.FormBinders;
using Forms.Reflection;

namespace Forms.Mvc.Helpers
{
    public static partial class FormBinderHelpers
    {

        /// <summary>
        /// Scalar-property overload, which returns BindableObject&lt;P&gt;. Each step returns as
        /// soon as it finds a hit, so a dictionary entry hides any bin entry or ViewData entry for
        /// the same name. The first five overloads are near copies of one another, so a change to
        /// the lookup order has to be made in every one of them.
        /// </summary>
        public static BindableObject<P> GetBindableFor<T, P>(this HtmlHelper<IReadOnlyList<T>> htmlHelper, Expression<Func<T, P>> expression)
        {
            // The path dictionary must already be in HttpContext.Items, because ContainsKey is
            // called on it without a null check.
            var dict = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;

            // The short local name is tried before the full dotted path.
            var localName = Forms.Reflection.ReflectionUtils.GetLocalPropertyName(expression);

            // This is a hard cast. If the stored IBindable is of another type, an
            // InvalidCastException is thrown rather than the search falling through to the next
            // step.
            if (dict.ContainsKey(localName)) return (BindableObject<P>)dict[localName];

            var name = Forms.Reflection.ReflectionUtils.GetFullPropertyName(expression);
            if (dict.ContainsKey(name)) return (BindableObject<P>)dict[name];

            // The parent bindable is needed only for its ParsedPath, which prefixes the bin key.
            var bindableModel = GetBindableForModel(htmlHelper);

            var bin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            // For example, a ParsedPath of "Items[2]" and a name of "Price" give "Items[2].Price".
            // An empty ParsedPath gives just "Price", with no leading dot.
            string id = bindableModel.ParsedPath != string.Empty ? $"{bindableModel.ParsedPath}.{name}" : name;
            // The bin is optional: when it is missing from Items, the lookup goes straight to
            // ViewData.
            if (bin != null && bin.ContainsKey(id))
            {
                // Returning a dynamic value makes the runtime binder convert the DynamicJsonObject
                // to the declared return type. A RuntimeBinderException is thrown if no such
                // conversion exists.
                dynamic model = bin[id];
                return model;
            }
            else
            {
                // The keys are compared after lowercasing both sides. If several keys differ only
                // by case, the first one in enumeration order wins.
                var key = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localName.ToLower());

                // When nothing matches, the local name is the exception message, so the failing
                // property can be identified.
                if (key == null)
                    throw new NullReferenceException(localName);

                dynamic model = htmlHelper.ViewData[key];


                // The value is cast at run time, so a ViewData entry of the wrong type fails here
                // with an exception.
                return (BindableObject<P>)model;
            }
        }
        /// <summary>
        /// This overload binds an ICollection&lt;P&gt; property, so P is inferred as the element
        /// type and the result is a BindableList&lt;P&gt;. The steps are the same as in the scalar
        /// overload.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<IReadOnlyList<T>> htmlHelper, Expression<Func<T, ICollection<P>>> expression)
        {
            var dict = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;

            var localName = Forms.Reflection.ReflectionUtils.GetLocalPropertyName(expression);

            // List overloads cast dictionary hits to BindableList<P>, so a collection path that
            // was stored as a BindableObject fails here.
            if (dict.ContainsKey(localName)) return (BindableList<P>)dict[localName];

            var name = Forms.Reflection.ReflectionUtils.GetFullPropertyName(expression);
            if (dict.ContainsKey(name)) return (BindableList<P>)dict[name];

            var bindableModel = GetBindableForModel(htmlHelper);

            var bin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            // The bin key is built just as in the scalar overload: ParsedPath, a dot, then the
            // full name.
            string id = bindableModel.ParsedPath != string.Empty ? $"{bindableModel.ParsedPath}.{name}" : name;
            if (bin != null && bin.ContainsKey(id))
            {
                dynamic model = bin[id];
                // The dynamic conversion here targets BindableList<P>.
                return model;
            }
            else
            {
                var key = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localName.ToLower());

                if (key == null)
                    throw new NullReferenceException(localName);

                dynamic model = htmlHelper.ViewData[key];


                return (BindableList<P>)model;
            }
        }
        /// <summary>
        /// This overload is for IEnumerable&lt;P&gt; properties and uses the same lookup chain.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<IReadOnlyList<T>> htmlHelper, Expression<Func<T, IEnumerable<P>>> expression)
        {
            var dict = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;

            var localName = Forms.Reflection.ReflectionUtils.GetLocalPropertyName(expression);

            if (dict.ContainsKey(localName)) return (BindableList<P>)dict[localName];

            var name = Forms.Reflection.ReflectionUtils.GetFullPropertyName(expression);
            if (dict.ContainsKey(name)) return (BindableList<P>)dict[name];

            var bindableModel = GetBindableForModel(htmlHelper);

            var bin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            string id = bindableModel.ParsedPath != string.Empty ? $"{bindableModel.ParsedPath}.{name}" : name;
            if (bin != null && bin.ContainsKey(id))
            {
                dynamic model = bin[id];
                return model;
            }
            else
            {
                var key = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localName.ToLower());

                if (key == null)
                    throw new NullReferenceException(localName);

                dynamic model = htmlHelper.ViewData[key];


                return (BindableList<P>)model;
            }
        }
        /// <summary>
        /// This overload is for ISet&lt;P&gt; properties and uses the same lookup chain.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<IReadOnlyList<T>> htmlHelper, Expression<Func<T, ISet<P>>> expression)
        {
            var dict = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;

            var localName = Forms.Reflection.ReflectionUtils.GetLocalPropertyName(expression);

            if (dict.ContainsKey(localName)) return (BindableList<P>)dict[localName];

            var name = Forms.Reflection.ReflectionUtils.GetFullPropertyName(expression);
            if (dict.ContainsKey(name)) return (BindableList<P>)dict[name];

            var bindableModel = GetBindableForModel(htmlHelper);

            var bin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            string id = bindableModel.ParsedPath != string.Empty ? $"{bindableModel.ParsedPath}.{name}" : name;
            if (bin != null && bin.ContainsKey(id))
            {
                dynamic model = bin[id];
                return model;
            }
            else
            {
                var key = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localName.ToLower());

                if (key == null)
                    throw new NullReferenceException(localName);

                dynamic model = htmlHelper.ViewData[key];


                return (BindableList<P>)model;
            }
        }

        /// <summary>
        /// This overload is for IList&lt;P&gt; properties and uses the same lookup chain.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<IReadOnlyList<T>> htmlHelper, Expression<Func<T, IList<P>>> expression)
        {
            var dict = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;

            var localName = Forms.Reflection.ReflectionUtils.GetLocalPropertyName(expression);

            if (dict.ContainsKey(localName)) return (BindableList<P>)dict[localName];

            var name = Forms.Reflection.ReflectionUtils.GetFullPropertyName(expression);
            if (dict.ContainsKey(name)) return (BindableList<P>)dict[name];

            var bindableModel = GetBindableForModel(htmlHelper);

            var bin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            string id = bindableModel.ParsedPath != string.Empty ? $"{bindableModel.ParsedPath}.{name}" : name;
            if (bin != null && bin.ContainsKey(id))
            {
                dynamic model = bin[id];
                return model;
            }
            else
            {
                var key = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localName.ToLower());

                if (key == null)
                    throw new NullReferenceException(localName);

                dynamic model = htmlHelper.ViewData[key];


                return (BindableList<P>)model;
            }
        }
        /// <summary>
        /// This overload is for List&lt;P&gt; properties and uses the same lookup chain.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<IReadOnlyList<T>> htmlHelper, Expression<Func<T, List<P>>> expression)
        {
            var dict = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;

            var localName = Forms.Reflection.ReflectionUtils.GetLocalPropertyName(expression);

            if (dict.ContainsKey(localName)) return (BindableList<P>)dict[localName];

            var name = Forms.Reflection.ReflectionUtils.GetFullPropertyName(expression);
            if (dict.ContainsKey(name)) return (BindableList<P>)dict[name];

            var bindableModel = GetBindableForModel(htmlHelper);

            var bin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            string id = bindableModel.ParsedPath != string.Empty ? $"{bindableModel.ParsedPath}.{name}" : name;
            if (bin != null && bin.ContainsKey(id))
            {
                dynamic model = bin[id];
                return model;
            }
            else
            {
                // This is the same case-insensitive match as in the other overloads. ToLower uses
                // the current culture.
                var key = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localName.ToLower());

                if (key == null)
                    throw new NullReferenceException(localName);

                dynamic model = htmlHelper.ViewData[key];


                return (BindableList<P>)model;
            }
        }

        /// <summary>
        /// This overload is for HashSet&lt;P&gt; properties. It runs the same lookup chain but
        /// keeps its results in named locals.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<IReadOnlyList<T>> htmlHelper, Expression<Func<T, HashSet<P>>> expression)
        {
            // This dictionary is the same per-request entry, which must be present in Items.
            var _bindableDictionary = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            // get local name
            var name = ReflectionUtils.GetLocalPropertyName(expression);
            // Check local name before FullName
            if (_bindableDictionary.ContainsKey(name))
            {
                return (BindableList<P>)_bindableDictionary[name];
            }

            // get full path since unique
            var path = ReflectionUtils.GetFullPropertyName(expression);

            // Check faster if the Full Name exists
            if (_bindableDictionary.ContainsKey(path))
            {
                return (BindableList<P>)(_bindableDictionary[path]);
            }

            // get bindable parent
            var bindableParent = GetBindableForModel<T>(htmlHelper);
            // Here too the bin may be missing, and the null check guards against that.
            var unusedBindableBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            // string.Concat gives the same key as the interpolated form in the other overloads,
            // for example "Items[2]" + "." + "Tags".
            var pString = bindableParent.ParsedPath != string.Empty ? string.Concat(bindableParent.ParsedPath, ".", path) : path;

            if (unusedBindableBin != null && unusedBindableBin.ContainsKey(pString))
            {
                dynamic unusedValue = unusedBindableBin[pString];
                // Assigning the dynamic value to a typed local performs the runtime conversion to
                // BindableList<P>.
                BindableList<P> result = unusedValue;
                return result;
            }

            // more complex check agains model keys
            var key = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == name.ToLower());
            // The exception message is the local name, as in the other overloads.
            if (key == null)
                throw new NullReferenceException(name);

            dynamic viewModelValue = htmlHelper.ViewData[key];
            // The ViewData value must be convertible to BindableList<P>, or this cast throws at
            // run time.
            var castModel = (BindableList<P>)viewModelValue;

            return castModel;
        }
    }

}
