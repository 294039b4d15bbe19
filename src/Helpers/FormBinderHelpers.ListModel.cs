/*
 * Resolves the bindable wrapper for a member of each item when a view's model is a List<T>, with
 * one overload per member shape: plain value, ICollection, ISet, IEnumerable, IList and HashSet.
 * Every overload searches three sources in turn: the per-request path dictionary in
 * HttpContext.Items, then the unused JSON bin in HttpContext.Items under a path prefixed by the
 * parent list's ParsedPath, and finally ViewData. Earlier binding code must have stored the path
 * dictionary under "_bindablePathDictionary" before any of these run; the "_unusedBindabBin" entry
 * may be absent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

using Newtonsoft.Json;

using System.Web;
using System.Web.Mvc;
using Forms.FormBinders;
using Forms.Reflection;

namespace Forms.Mvc.Helpers {
   public static partial class FormBinderHelpers {
		/// <summary>
		/// Overload for a member whose type is not one of the collection shapes below; the result
		/// is a single BindableObject&lt;P&gt; rather than a list.
		/// </summary>
		public static BindableObject<P> GetBindableFor<T, P>(this HtmlHelper<List<T>> htmlHelper, Expression<Func<T, P>> expression) {
			// The dictionary is keyed by property path, and a hit here skips the ViewData and JSON
			// fallbacks entirely.
			var paths = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;

			// The local name is tried before the full name, so an entry under the short name wins
			// when both keys exist.
			string localName = ReflectionUtils.GetLocalPropertyName(expression);

			// A stored entry of a different bindable type makes the cast throw
			// InvalidCastException rather than falling through to the next source.
			if (paths.ContainsKey(localName)) {
				return (BindableObject<P>)paths[localName];
			} else {
				string fullName = ReflectionUtils.GetFullPropertyName(expression);

				if (paths.ContainsKey(fullName)) {
					return (BindableObject<P>)paths[fullName];
				} else {
					// The parent list is fetched only on a dictionary miss, because its ParsedPath
					// is needed to build the key for the unused bin.
					BindableList<T> bindableParent = GetBindableForModel<T>(htmlHelper);

					var jsons = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"]
						as IDictionary<string, DynamicJsonObject>;

					// Example: a parent ParsedPath of "Orders" and a fullName of "Items" give
					// "Orders.Items"; an empty parent path leaves just "Items".
					string path = bindableParent.ParsedPath != string.Empty
						? $"{bindableParent.ParsedPath}.{fullName}"
						: fullName;

					// Returning a dynamic value makes the runtime binder convert it to the
					// declared return type, and a RuntimeBinderException is thrown if no
					// conversion exists.
					if (jsons != null && jsons.ContainsKey(path)) {
						dynamic json = jsons[path];
						return json;
					} else {
						// The match ignores case by lowering both sides with the current culture,
						// and the first matching key wins if several differ only by case.
						var key = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localName.ToLower());
						if (key == null)
							throw new NullReferenceException(localName);
						// ViewData is searched by the local name only, never by the full or
						// prefixed path.
						dynamic value = htmlHelper.ViewData[key];
						BindableObject<P> bindableObject = (BindableObject<P>)value;
						return bindableObject;
					}
				}
			}
		}

        #region Collection
        /// <summary>
        /// Chosen when the lambda's declared result is ICollection&lt;P&gt;; the lookup order is
        /// the same as the single-value overload, but the cast is to BindableList&lt;P&gt;.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<List<T>> htmlHelper, Expression<Func<T, ICollection<P>>> expression) {
			var paths = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;

			string localName = ReflectionUtils.GetLocalPropertyName(expression);

			if (paths.ContainsKey(localName)) {
				return (BindableList<P>)paths[localName];
			} else {
				string fullName = ReflectionUtils.GetFullPropertyName(expression);

				if (paths.ContainsKey(fullName)) {
					return (BindableList<P>)paths[fullName];
				} else {
					BindableList<T> bindableParent = GetBindableForModel<T>(htmlHelper);

					var jsons = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"]
						as IDictionary<string, DynamicJsonObject>;

					string path = bindableParent.ParsedPath != string.Empty
						? $"{bindableParent.ParsedPath}.{fullName}"
						: fullName;

					if (jsons != null && jsons.ContainsKey(path)) {
						dynamic json = jsons[path];
						return json;
					} else {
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

		#region Set
		/// <summary>
		/// Same three-source lookup for ISet&lt;P&gt; members, returning the list wrapper.
		/// </summary>
		public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<List<T>> htmlHelper, Expression<Func<T, ISet<P>>> expression) {
			var paths = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;

			string localName = ReflectionUtils.GetLocalPropertyName(expression);

			if (paths.ContainsKey(localName)) {
				return (BindableList<P>)paths[localName];
			} else {
				string fullName = ReflectionUtils.GetFullPropertyName(expression);

				if (paths.ContainsKey(fullName)) {
					return (BindableList<P>)paths[fullName];
				} else {
					BindableList<T> bindableParent = GetBindableForModel<T>(htmlHelper);

					var jsons = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"]
						as IDictionary<string, DynamicJsonObject>;

					string path = bindableParent.ParsedPath != string.Empty
						? $"{bindableParent.ParsedPath}.{fullName}"
						: fullName;

					if (jsons != null && jsons.ContainsKey(path)) {
						dynamic json = jsons[path];
						return json;
					} else {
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

		#region Enumerable
		/// <summary>
		/// Same three-source lookup for IEnumerable&lt;P&gt; members, returning the list wrapper.
		/// </summary>
		public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<List<T>> htmlHelper, Expression<Func<T, IEnumerable<P>>> expression) {
			var paths = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;

			string localName = ReflectionUtils.GetLocalPropertyName(expression);

			if (paths.ContainsKey(localName)) {
				return (BindableList<P>)paths[localName];
			} else {
				string fullName = ReflectionUtils.GetFullPropertyName(expression);

				if (paths.ContainsKey(fullName)) {
					return (BindableList<P>)paths[fullName];
				} else {
					BindableList<T> bindableParent = GetBindableForModel<T>(htmlHelper);

					var jsons = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"]
						as IDictionary<string, DynamicJsonObject>;

					string path = bindableParent.ParsedPath != string.Empty
						? $"{bindableParent.ParsedPath}.{fullName}"
						: fullName;

					if (jsons != null && jsons.ContainsKey(path)) {
						dynamic json = jsons[path];
						return json;
					} else {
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

		#region List
		/// <summary>
		/// Same three-source lookup for IList&lt;P&gt; members, returning the list wrapper.
		/// </summary>
		public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<List<T>> htmlHelper, Expression<Func<T, IList<P>>> expression) {
			var paths = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;

			string localName = ReflectionUtils.GetLocalPropertyName(expression);

			if (paths.ContainsKey(localName)) {
				return (BindableList<P>)paths[localName];
			} else {
				string fullName = ReflectionUtils.GetFullPropertyName(expression);

				if (paths.ContainsKey(fullName)) {
					return (BindableList<P>)paths[fullName];
				} else {
					BindableList<T> bindableParent = GetBindableForModel<T>(htmlHelper);

					var jsons = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"]
						as IDictionary<string, DynamicJsonObject>;

					string path = bindableParent.ParsedPath != string.Empty
						? $"{bindableParent.ParsedPath}.{fullName}"
						: fullName;

					if (jsons != null && jsons.ContainsKey(path)) {
						dynamic json = jsons[path];
						return json;
					} else {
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

        #region List

        /// <summary>
        /// HashSet&lt;P&gt; variant that gives the same results as the other list overloads, with
        /// the local-or-full name choice folded into one variable.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<List<T>> htmlHelper, System.Linq.Expressions.Expression<Func<T, HashSet<P>>> expression)
        {
            var bindedItems = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
            // partial is the local name if the dictionary has it, otherwise the full name, so the
            // next line reproduces the two-step dictionary check.
            var partial = bindedItems.ContainsKey(expression.GetLocalPropertyName()) ? expression.GetLocalPropertyName() : expression.GetFullPropertyName();
            if (bindedItems.ContainsKey(partial)) return (BindableList<P>)bindedItems[partial];
            var bindableModel = htmlHelper.GetBindableForModel();
            var unUsedItems = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
            // An empty parent path adds no prefix; otherwise the parent path and a dot come before
            // partial, matching the key format used by the other overloads.
            var prefix = bindableModel.ParsedPath != String.Empty ? bindableModel.ParsedPath + "." : "";
            // Whenever this key is reached, partial holds the full name, because a dictionary hit
            // on the local name has already returned.
            var key = prefix + partial;
            if (unUsedItems != null && unUsedItems.ContainsKey(key))
            {
                dynamic unused = unUsedItems[key];
                return unused;
            }
            // The local name is looked up again here, not partial, so ViewData matching stays on
            // the short name just as in the other overloads.
            var targetElement = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == expression.GetLocalPropertyName().ToLower());
            if (targetElement == null) throw new NullReferenceException(expression.GetLocalPropertyName());
            var p = htmlHelper.ViewData[targetElement];
            // Casting through dynamic defers the conversion to run time, so a ViewData value of
            // the wrong type fails only when this line executes.
            return (BindableList<P>)(dynamic)p;
        }

        #endregion List
	}
}
