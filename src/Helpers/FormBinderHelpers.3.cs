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
        #region List
        /// <summary>
        /// Lookup order is registered local name, registered full name, leftover posted data under
        /// the parent's path, then view data. The first hit wins, so a local-name registration
        /// shadows a full-name one.
        /// </summary>
        public static BindableList<P> GetBindableFor<T, P>(this HtmlHelper<T> htmlHelper, Expression<Func<T, List<P>>> expression) {
            var paths = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;

            string localName = ReflectionUtils.GetLocalPropertyName(expression);

            // The local name is tried before the full name, so a short registered key is found
            // without building the full path.
            if (paths.ContainsKey(localName)) {
                // The cast throws InvalidCastException if the entry registered under this name is
                // not a BindableList<P>.
                return (BindableList<P>)paths[localName];
            } else {
                string fullName = ReflectionUtils.GetFullPropertyName(expression);

                if (paths.ContainsKey(fullName)) {
                    return (BindableList<P>)paths[fullName];
                } else {
                    BindableObject<T> bindableParent = GetBindableForModel<T>(htmlHelper);

                    var jsons = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"]
                        as IDictionary<string, DynamicJsonObject>;

                    // An empty parent path means the model is the root, so the full name is used
                    // alone. Otherwise it is prefixed, e.g. parent "Order" and full name "Lines"
                    // give "Order.Lines".
                    string path = bindableParent.ParsedPath != string.Empty
                        ? $"{bindableParent.ParsedPath}.{fullName}"
                        : fullName;

                    // The posted-data bin may be absent from Items, hence the null check before
                    // the key lookup.
                    if (jsons != null && jsons.ContainsKey(path)) {
                        // The value is held as dynamic so its conversion to the declared return
                        // type is resolved at run time. If no conversion exists, that fails at run
                        // time, not at compile time.
                        dynamic json = jsons[path];
                        return json;
                    } else {
                        // Keys are matched ignoring case by lowering both sides. If several keys
                        // differ only by case, the first one enumerated is taken.
                        var key = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localName.ToLower());
                        // A missing view-data entry ends the lookup with an exception carrying the
                        // local name, never with a null result.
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

        #region HashSet
        /// <summary>
        /// A HashSet property is still exposed as a BindableList&lt;P&gt;. The lookup steps match
        /// the List overload.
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

					// The same path rule as the List overload applies: the full name alone at the
					// root, otherwise prefixed with the parent's path and a dot.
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

		/// <summary>
		/// This overload is for views whose model is a List&lt;T&gt;. It returns a single object
		/// for a property of each element, so the parent here is a BindableList&lt;T&gt;.
		/// </summary>
		public static BindableObject<P> GetBindableFor<T, P>(this HtmlHelper<List<T>> htmlHelper, Expression<Func<T, P>> expression) {
			var paths = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;

			string localName = ReflectionUtils.GetLocalPropertyName(expression);

			if (paths.ContainsKey(localName)) {
				// The cast throws InvalidCastException if the registered entry is not a
				// BindableObject<P>.
				return (BindableObject<P>)paths[localName];
			} else {
				string fullName = ReflectionUtils.GetFullPropertyName(expression);

				if (paths.ContainsKey(fullName)) {
					return (BindableObject<P>)paths[fullName];
				} else {
					// With a list model, the parent wrapper is a list. Its ParsedPath is the
					// prefix used for leftover posted data.
					BindableList<T> bindableParent = GetBindableForModel<T>(htmlHelper);

					var jsons = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"]
						as IDictionary<string, DynamicJsonObject>;

					string path = bindableParent.ParsedPath != string.Empty
						? $"{bindableParent.ParsedPath}.{fullName}"
						: fullName;

					if (jsons != null && jsons.ContainsKey(path)) {
						// The conversion from dynamic to BindableObject<P> happens on return, at
						// run time.
						dynamic json = jsons[path];
						return json;
					} else {
						// View-data keys are compared ignoring case. The first matching key is
						// used.
						var key = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == localName.ToLower());
						if (key == null)
							throw new NullReferenceException(localName);
						dynamic value = htmlHelper.ViewData[key];
						BindableObject<P> bindableObject = (BindableObject<P>)value;
						return bindableObject;
					}
				}
			}
		}

        #region Collection
        /// <summary>
        /// This is the ICollection&lt;P&gt; variant for list models. It returns a
        /// BindableList&lt;P&gt; built the same way as the other list overloads.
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
		/// The ISet&lt;P&gt; property is exposed as a BindableList&lt;P&gt; too. The lookup order
		/// is unchanged.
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
		/// The IEnumerable&lt;P&gt; variant. Only the expression's property type differs from the
		/// ICollection and ISet overloads.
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
						// The cast throws InvalidCastException if the view-data value is not a
						// BindableList<P>.
						BindableList<P> bindableList = (BindableList<P>)value;

						return bindableList;
					}
				}
			}
		}
		#endregion

		#region List
		/// <summary>
		/// The IList&lt;P&gt; variant for list models. Lookup order and path building match the
		/// other overloads.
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
	}
}
