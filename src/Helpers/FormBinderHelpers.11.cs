using System;
using System.Linq.Expressions;
using System.Collections.Generic;
using Forms.Reflection;
using Forms.FormBinders;
using System.Web.Mvc;
using System.Linq;

namespace Forms.Mvc.Helpers
{
    public static partial class FormBinderHelpers
    {
        /// <summary>
        /// Looks up the bound list behind a set-valued property of the list items, trying in turn
        /// the request's bindable registry by local name, then by full path, then the leftover
        /// posted data, then view data.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<IReadOnlyList<T>> htmlHelper, Expression<Func<T, HashSet<P>>> expression)
        {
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
            var unusedBindableBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            // Leftover data is keyed by the parent's parsed path plus the property path, e.g.
            // parent "Orders" and path "Lines" give "Orders.Lines"; an empty parent path leaves
            // the path alone.
            var pString = bindableParent.ParsedPath != string.Empty ? string.Concat(bindableParent.ParsedPath, ".", path) : path;

            if (unusedBindableBin != null && unusedBindableBin.ContainsKey(pString))
            {
                dynamic unusedValue = unusedBindableBin[pString];
                // Conversion from the leftover dynamic object to the list happens at runtime
                // through the dynamic assignment.
                BindableList<P> result = unusedValue;
                return result;
            }

            // more complex check agains model keys
            var key = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == name.ToLower());
            // No match in any source throws, carrying the local name.
            if (key == null)
                throw new NullReferenceException(name);

            dynamic viewModelValue = htmlHelper.ViewData[key];
            var castModel = (BindableList<P>)viewModelValue;

            return castModel;
        }
        public static string NameOf<TModel, TProperty>(this HtmlHelper<BindableObject<TModel>> htmlHelper, Expression<Func<TModel, TProperty>> expression)
        {
            return ReflectionUtils.GetFullPropertyName(expression);
        }
    }
}
