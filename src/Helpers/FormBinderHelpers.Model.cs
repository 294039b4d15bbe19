/*
 * Extension methods let Razor views fetch the bindable object or list that stands for the view
 * model or for one of its properties. Each method reads per-request state from HttpContext.Items,
 * starting with a dictionary of IBindable under "_bindablePathDictionary". Model lookups read that
 * dictionary's "model" entry. The Func<T, ...> property lookups stop at the first hit in four
 * places: the dictionary by local name, the dictionary by full name, a store of DynamicJsonObject
 * under "_unusedBindabBin" keyed by the model-prefixed path, and finally a case-insensitive
 * ViewData key. The parameterless-selector lookups try only the member name before their own
 * fallback.
 */
namespace Forms.Mvc.Helpers
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Linq.Expressions;
    using System.Text.RegularExpressions;
    using System.Web.Mvc;
    using Forms.FormBinders;
    using Forms.Reflection;

    public static partial class FormBinderHelpers
    {
        #region GetBindableFor

        /// <summary>
        /// Resolves a bindable list from a parameterless selector such as () =&gt; Model.Items.
        /// Only the member's own name is tried in the path dictionary, so () =&gt;
        /// Model.Order.Items is looked up as "Items". If the entry there is a bindable of another
        /// type, the as-cast yields null rather than throwing.
        /// </summary>
        public static BindableList<T> GetBindableFor<T>(this HtmlHelper htmlHelper,
            System.Linq.Expressions.Expression<Func<System.Collections.Generic.IReadOnlyCollection<T>>> selectorExpression)
        {
            // The path dictionary is dereferenced below without a null test, so it must already be
            // in Items when any call is made; this read also happens before the argument checks.
            var bindables = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;

            if (selectorExpression == null)
                throw new ArgumentNullException("selectorExpression");

            // Only a direct member access is accepted as the body; a body such as () =>
            // Model.Items.ToList() makes this cast null and ends in ArgumentException.
            var memberExpression = selectorExpression.Body as System.Linq.Expressions.MemberExpression;
            if (memberExpression == null)
                throw new ArgumentException("The body must be a member expression");

            var localname = memberExpression.Member.Name;
            if (bindables.ContainsKey(localname))
                return bindables[localname] as BindableList<T>;

            // The leading "Model." is stripped, so "Model.Items" becomes "Items", the form used as
            // a key in the unused-bindable store.
            var fullpath = Regex.Replace(ReflectionUtils.GetFullPropertyName(selectorExpression), @"^Model\.", string.Empty);
            var unusedbindables = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            // Like the other GetBindableFor overloads, a path missing from the store, or a missing
            // store, goes on to ViewData.
            dynamic value = unusedOrViewData(htmlHelper, unusedbindables, fullpath, localname);
            // The value is dynamic, so this cast is bound at run time against the actual type of
            // whatever the fallback returned; a null value comes through as a null list.
            return (BindableList<T>)value;
        }

        /// <summary>
        /// Same lookup as the IReadOnlyCollection&lt;T&gt; overload, chosen by the compiler for
        /// selectors whose member is typed IReadOnlyList&lt;T&gt;, since that return type matches
        /// exactly.
        /// </summary>
        public static BindableList<T> GetBindableFor<T>(this HtmlHelper htmlHelper,
            System.Linq.Expressions.Expression<Func<System.Collections.Generic.IReadOnlyList<T>>> selectorExpression)
        {
            var bindables = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;

            if (selectorExpression == null)
                throw new ArgumentNullException("selectorExpression");

            var memberExpression = selectorExpression.Body as System.Linq.Expressions.MemberExpression;
            if (memberExpression == null)
                throw new ArgumentException("The body must be a member expression");

            var localname = memberExpression.Member.Name;
            if (bindables.ContainsKey(localname))
                return bindables[localname] as BindableList<T>;

            // Strips a leading "Model." exactly as the IReadOnlyCollection<T> overload does before
            // the store lookup.
            var fullpath = Regex.Replace(ReflectionUtils.GetFullPropertyName(selectorExpression), @"^Model\.", string.Empty);
            var unusedbindables = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            dynamic value = unusedOrViewData(htmlHelper, unusedbindables, fullpath, localname);
            return (BindableList<T>)value;
        }

        /// <summary>
        /// Reads the "model" entry through IBindable, so it works whatever the model type is; the
        /// IDictionary indexer throws KeyNotFoundException when there is no such entry.
        /// </summary>
        public static string GetExpectedChangeEventForModel(this HtmlHelper htmlHelper)
        {
            var bindables = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            return bindables["model"].OnChangeEvent;
        }

        /// <summary>
        /// Returns the "model" entry as BindableObject&lt;T&gt;; if the entry is a list or any
        /// other type, the as-cast gives null, and a missing entry throws from the indexer. The
        /// Func&lt;T, ...&gt; property lookups below call this to get the parent's ParsedPath.
        /// </summary>
        public static BindableObject<T> GetBindableForModel<T>(this HtmlHelper<T> htmlHelper)
        {
            var bindables = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            return bindables["model"] as BindableObject<T>;
        }

        /// <summary>
        /// For a view typed HtmlHelper&lt;List&lt;X&gt;&gt;, C# prefers this overload to the
        /// HtmlHelper&lt;T&gt; one because its parameter type is more specific, so the "model"
        /// entry comes back as BindableList&lt;X&gt;. The overloads that follow do the same for
        /// other collection view types.
        /// </summary>
        public static BindableList<T> GetBindableForModel<T>(this HtmlHelper<List<T>> htmlHelper)
        {
            var bindables = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            return bindables["model"] as BindableList<T>;
        }

        public static BindableList<T> GetBindableForModel<T>(this HtmlHelper<ICollection<T>> htmlHelper)
        {
            var bindables = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            return bindables["model"] as BindableList<T>;
        }

        public static BindableList<T> GetBindableForModel<T>(this HtmlHelper<IList<T>> htmlHelper)
        {
            var bindables = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            return bindables["model"] as BindableList<T>;
        }

        public static BindableList<T> GetBindableForModel<T>(this HtmlHelper<IEnumerable<T>> htmlHelper)
        {
            var bindables = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            return bindables["model"] as BindableList<T>;
        }

        public static BindableList<T> GetBindableForModel<T>(this HtmlHelper<ISet<T>> htmlHelper)
        {
            var bindables = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            return bindables["model"] as BindableList<T>;
        }

        public static BindableList<T> GetBindableForModel<T>(this HtmlHelper<IReadOnlyList<T>> htmlHelper)
        {
            var bindables = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            return bindables["model"] as BindableList<T>;
        }

        public static BindableList<T> GetBindableForModel<T>(this HtmlHelper<IReadOnlyCollection<T>> htmlHelper)
        {
            var bindables = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            return bindables["model"] as BindableList<T>;
        }

        /// <summary>
        /// HashSet&lt;X&gt; needs its own overload apart from ISet&lt;X&gt; because
        /// HtmlHelper&lt;T&gt; is a class and has no variance, so an
        /// HtmlHelper&lt;HashSet&lt;X&gt;&gt; does not convert to HtmlHelper&lt;ISet&lt;X&gt;&gt;.
        /// </summary>
        public static BindableList<T> GetBindableForModel<T>(this HtmlHelper<HashSet<T>> htmlHelper)
        {
            var bindables = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            return bindables["model"] as BindableList<T>;
        }

        /// <summary>
        /// Looks up the bindable for a property path such as m =&gt; m.Customer.Name through the
        /// four-step chain, returning on the first hit. Collection-typed properties are routed by
        /// the compiler to the more specific overloads below.
        /// </summary>
        public static BindableObject<P> GetBindableFor<T, P>(this HtmlHelper<T> htmlHelper, System.Linq.Expressions.Expression<Func<T, P>> expression)
        {
            var bindables = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;

            string localname = ReflectionUtils.GetLocalPropertyName(expression);
            if (bindables.ContainsKey(localname))
            {
                // Unlike the parameterless-selector overloads, an entry of the wrong type here
                // throws InvalidCastException instead of returning null.
                return (BindableObject<P>)bindables[localname];
            }

            string fullpath = ReflectionUtils.GetFullPropertyName(expression);
            if (bindables.ContainsKey(fullpath))
            {
                return (BindableObject<P>)bindables[fullpath];
            }

            // T is an open type parameter here, so only the HtmlHelper<T> overload of
            // GetBindableForModel applies, and the parent is read as BindableObject<T>. Its
            // ParsedPath is read next without a null test, so the "model" entry has to be a
            // BindableObject<T> once this step is reached.
            var model = htmlHelper.GetBindableForModel();
            var unusedbindables = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;

            // An empty ParsedPath leaves the path unchanged; otherwise it is prefixed, e.g.
            // ParsedPath "order" and full path "Customer.Name" give "order.Customer.Name", the key
            // form used by the store.
            string fullbindingPathOfJsonObject = (model.ParsedPath != string.Empty) ? model.ParsedPath + "." + fullpath : fullpath;
            // A missing store (null) skips straight to the ViewData step rather than failing.
            if (unusedbindables != null && unusedbindables.ContainsKey(fullbindingPathOfJsonObject))
            {
                dynamic json = unusedbindables[fullbindingPathOfJsonObject];
                // Assigning the dynamic to a typed local makes the conversion to BindableObject<P>
                // bind at run time against the stored object's actual type.
                BindableObject<P> result = json;
                return result;
            }

            // Both sides are lowered before comparing, so a local name "Items" matches a ViewData
            // key "items"; if several keys differ only in case, the first in enumeration order
            // wins.
            var key = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localname.ToLower());
            // When no key matches, the chain ends with a NullReferenceException whose message is
            // the local name.
            if (key == null)
                throw new NullReferenceException(localname);

            dynamic bindable = htmlHelper.ViewData[key];
            return (BindableObject<P>)bindable;
        }

        /// <summary>
        /// Same chain as the Func&lt;T, P&gt; overload, but it casts to BindableList&lt;P&gt;. A
        /// property typed ICollection&lt;X&gt; selects this overload because Func&lt;T,
        /// ICollection&lt;P&gt;&gt; is more specific than Func&lt;T, P&gt; and matches the lambda's
        /// return type exactly.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<T> htmlHelper, System.Linq.Expressions.Expression<Func<T, ICollection<P>>> expression)
        {
            var bindables = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;

            string localname = ReflectionUtils.GetLocalPropertyName(expression);
            if (bindables.ContainsKey(localname))
            {
                return (BindableList<P>)bindables[localname];
            }

            string fullpath = ReflectionUtils.GetFullPropertyName(expression);
            if (bindables.ContainsKey(fullpath))
            {
                return (BindableList<P>)bindables[fullpath];
            }

            var model = htmlHelper.GetBindableForModel();
            var unusedbindables = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;

            string fullbindingPathOfJsonObject = (model.ParsedPath != string.Empty) ? model.ParsedPath + "." + fullpath : fullpath;
            if (unusedbindables != null && unusedbindables.ContainsKey(fullbindingPathOfJsonObject))
            {
                dynamic json = unusedbindables[fullbindingPathOfJsonObject];
                BindableList<P> result = json;
                return result;
            }

            var key = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localname.ToLower());
            if (key == null)
                throw new NullReferenceException(localname);

            dynamic bindable = htmlHelper.ViewData[key];
            return (BindableList<P>)bindable;
        }

        /// <summary>
        /// Identical chain for properties typed IList&lt;X&gt;.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<T> htmlHelper, System.Linq.Expressions.Expression<Func<T, IList<P>>> expression)
        {
            var bindables = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;

            string localname = ReflectionUtils.GetLocalPropertyName(expression);
            if (bindables.ContainsKey(localname))
            {
                return (BindableList<P>)bindables[localname];
            }

            string fullpath = ReflectionUtils.GetFullPropertyName(expression);
            if (bindables.ContainsKey(fullpath))
            {
                return (BindableList<P>)bindables[fullpath];
            }

            var model = htmlHelper.GetBindableForModel();
            var unusedbindables = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;

            string fullbindingPathOfJsonObject = (model.ParsedPath != string.Empty) ? model.ParsedPath + "." + fullpath : fullpath;
            if (unusedbindables != null && unusedbindables.ContainsKey(fullbindingPathOfJsonObject))
            {
                dynamic json = unusedbindables[fullbindingPathOfJsonObject];
                BindableList<P> result = json;
                return result;
            }

            var key = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localname.ToLower());
            if (key == null)
                throw new NullReferenceException(localname);

            dynamic bindable = htmlHelper.ViewData[key];
            return (BindableList<P>)bindable;
        }

        /// <summary>
        /// Identical chain for properties typed IEnumerable&lt;X&gt;; a property whose type only
        /// implements IEnumerable&lt;X&gt; can also land here by conversion when no closer overload
        /// matches.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<T> htmlHelper, System.Linq.Expressions.Expression<Func<T, IEnumerable<P>>> expression)
        {
            var bindables = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;

            string localname = ReflectionUtils.GetLocalPropertyName(expression);
            if (bindables.ContainsKey(localname))
            {
                return (BindableList<P>)bindables[localname];
            }

            string fullpath = ReflectionUtils.GetFullPropertyName(expression);
            if (bindables.ContainsKey(fullpath))
            {
                return (BindableList<P>)bindables[fullpath];
            }

            var model = htmlHelper.GetBindableForModel();
            var unusedbindables = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;

            string fullbindingPathOfJsonObject = (model.ParsedPath != string.Empty) ? model.ParsedPath + "." + fullpath : fullpath;
            if (unusedbindables != null && unusedbindables.ContainsKey(fullbindingPathOfJsonObject))
            {
                dynamic json = unusedbindables[fullbindingPathOfJsonObject];
                BindableList<P> result = json;
                return result;
            }

            var key = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localname.ToLower());
            if (key == null)
                throw new NullReferenceException(localname);

            dynamic bindable = htmlHelper.ViewData[key];
            return (BindableList<P>)bindable;
        }

        /// <summary>
        /// Identical chain for properties typed ISet&lt;X&gt;.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<T> htmlHelper, System.Linq.Expressions.Expression<Func<T, ISet<P>>> expression)
        {
            var bindables = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;

            string localname = ReflectionUtils.GetLocalPropertyName(expression);
            if (bindables.ContainsKey(localname))
            {
                return (BindableList<P>)bindables[localname];
            }

            string fullpath = ReflectionUtils.GetFullPropertyName(expression);
            if (bindables.ContainsKey(fullpath))
            {
                return (BindableList<P>)bindables[fullpath];
            }

            var model = htmlHelper.GetBindableForModel();
            var unusedbindables = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;

            string fullbindingPathOfJsonObject = (model.ParsedPath != string.Empty) ? model.ParsedPath + "." + fullpath : fullpath;
            if (unusedbindables != null && unusedbindables.ContainsKey(fullbindingPathOfJsonObject))
            {
                dynamic json = unusedbindables[fullbindingPathOfJsonObject];
                BindableList<P> result = json;
                return result;
            }

            var key = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localname.ToLower());
            if (key == null)
                throw new NullReferenceException(localname);

            dynamic bindable = htmlHelper.ViewData[key];
            return (BindableList<P>)bindable;
        }

        #region List
        /// <summary>
        /// Handles List&lt;X&gt; properties with the same chain written as nested if/else. The
        /// explicit GetBindableForModel&lt;T&gt; call binds to the same HtmlHelper&lt;T&gt;
        /// overload, so the parent is again a BindableObject&lt;T&gt;.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<T> htmlHelper, Expression<Func<T, List<P>>> expression) {
            var paths = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;

            string localName = ReflectionUtils.GetLocalPropertyName(expression);

            if (paths.ContainsKey(localName)) {
                return (BindableList<P>)paths[localName];
            } else {
                string fullName = ReflectionUtils.GetFullPropertyName(expression);

                if (paths.ContainsKey(fullName)) {
                    return (BindableList<P>)paths[fullName];
                } else {
                    BindableObject<T> bindableParent = GetBindableForModel<T>(htmlHelper);

                    var jsons = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"]
                        as IDictionary<string, DynamicJsonObject>;

                    string path = bindableParent.ParsedPath != string.Empty
                        ? $"{bindableParent.ParsedPath}.{fullName}"
                        : fullName;

                    if (jsons != null && jsons.ContainsKey(path)) {
                        dynamic json = jsons[path];
                        // Returning the dynamic converts it to BindableList<P> at run time, just
                        // as the typed local does in the interface overloads.
                        return json;
                    } else {
                        var key = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localName.ToLower());
                        if (key == null)
                            throw new NullReferenceException(localName);
                        dynamic value = htmlHelper.ViewData[key];
                        // ViewData values are typed object, so the dynamic cast is decided by the
                        // stored value's runtime type; a stored null comes back as a null list.
                        BindableList<P> bindableList = (BindableList<P>)value;
                        return bindableList;
                    }
                }
            }
        }
        #endregion

        #region HashSet
        /// <summary>
        /// Handles HashSet&lt;X&gt; properties with the same nested chain as the List&lt;X&gt;
        /// overload. The compiler chooses this overload over the ISet&lt;P&gt; one because the
        /// lambda's return type matches it exactly.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<T> htmlHelper, Expression<Func<T, HashSet<P>>> expression) {
			var paths = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;

			string localName = ReflectionUtils.GetLocalPropertyName(expression);

			if (paths.ContainsKey(localName)) {
				return (BindableList<P>)paths[localName];
			} else {
				string fullName = ReflectionUtils.GetFullPropertyName(expression);

				if (paths.ContainsKey(fullName)) {
					return (BindableList<P>)paths[fullName];
				} else {
					BindableObject<T> bindableParent = GetBindableForModel<T>(htmlHelper);

					var jsons = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"]
						as IDictionary<string, DynamicJsonObject>;

					// Builds the same ParsedPath-prefixed key as the interface overloads, so
					// "order" and "Tags" give "order.Tags", and an empty ParsedPath gives "Tags".
					string path = bindableParent.ParsedPath != string.Empty
						? $"{bindableParent.ParsedPath}.{fullName}"
						: fullName;

					if (jsons != null && jsons.ContainsKey(path)) {
						dynamic json = jsons[path];
						return json;
					} else {
						// Falls back to the same case-insensitive ViewData match, throwing
						// NullReferenceException with the local name when nothing matches.
						var key = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localName.ToLower());
						if (key == null)
							throw new NullReferenceException(localName);
						dynamic value = htmlHelper.ViewData[key];
						BindableList<P> bindableList = (BindableList<P>)value;
						return bindableList;
					}
				}
			}
		}
		#endregion

        #endregion
    }
}
