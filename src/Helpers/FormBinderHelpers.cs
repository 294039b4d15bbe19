/*
 * Extension methods for Razor views that set up client-side form binding and look up the bindable
 * objects registered for the current request. The BeginClientForm overloads wrap the view's
 * HtmlHelper in a form binder factory, using a list factory when the view model is declared as one
 * of several collection types. The Bind overloads take the factory's Html, Mappings and
 * BindableRoot, build an ElementRenderer from them and, if given a property selector, pass it on
 * to ThenBind. GetExpectedChangeEventFor and the GetBindableFor overloads read per-request
 * dictionaries from HttpContext.Items. GetBindableFor tries the "_bindablePathDictionary" entry
 * first, then "_unusedBindabBin", then ViewData. The "_bindablePathDictionary" entry must already
 * be in Items before any lookup runs, or the lookup throws NullReferenceException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.Mvc;
using Forms.FormBinders;
using Forms.Mvc.FormBinders;
using Forms.Reflection;

namespace Forms.Mvc.Helpers
{
	public static partial class FormBinderHelpers
	{
		/// <summary>
		/// Starts a client form for a single-object model by passing every argument to the
		/// FormBinderFactoryForObject constructor. If no arguments are given, the defaults are a
		/// POST verb, no enctype, the "js-hidden-form" class, the "body" container selector and a
		/// "form" element.
		/// </summary>
		public static FormBinderFactoryForObject<TModel> BeginClientForm<TModel>(
			this HtmlHelper<TModel> helper,
			string formUniqueId = null,
			string action = null,
			string controller = null,
			HttpVerb method = HttpVerb.Post,
			EncType? encType = null,
			object htmlAttributes = null,
			bool async = false,
			string hiddenFormTargetClass = "js-hidden-form",
			string controllerContainerSelector = "body",
			string tagElement = "form")
		{
			// The constructor takes async before htmlAttributes, which is the reverse of this
			// method's parameter order, so check the order when adding parameters.
			return new FormBinderFactoryForObject<TModel>(helper, formUniqueId, action, controller, method, encType, async, htmlAttributes, hiddenFormTargetClass, controllerContainerSelector, tagElement);
		}

		/// <summary>
		/// The collection overloads are chosen by the view's declared model type.
		/// HtmlHelper&lt;T&gt; is an invariant class, so a view typed IEnumerable&lt;X&gt; matches
		/// only this overload, not the IList or List ones. TUnwrapped appears in no parameter, so
		/// C# cannot infer it, and callers must write both type arguments explicitly. The factory
		/// gets the element type TModel as its unwrapped model.
		/// </summary>
		public static FormBinderFactoryForList<IEnumerable<TModel>, TModel> BeginClientForm<TModel, TUnwrapped>(
			this HtmlHelper<IEnumerable<TModel>> helper,
			string formUniqueId = null,
			string action = null,
			string controller = null,
			HttpVerb method = HttpVerb.Post,
			EncType? encType = null,
			object htmlAttributes = null,
			bool async = false,
			string hiddenFormTargetClass = "js-hidden-form",
			string controllerContainerSelector = "body",
			string tagElement = "form")
		{
			return new FormBinderFactoryForList<IEnumerable<TModel>, TModel>(helper, formUniqueId, action, controller, method, encType, async, htmlAttributes, hiddenFormTargetClass, controllerContainerSelector, tagElement);
		}

		/// <summary>
		/// Same as the IEnumerable overload, but for views whose model is declared exactly as
		/// IList&lt;TModel&gt;.
		/// </summary>
		public static FormBinderFactoryForList<IList<TModel>, TModel> BeginClientForm<TModel, TUnwrapped>(
			this HtmlHelper<IList<TModel>> helper,
			string formUniqueId = null,
			string action = null,
			string controller = null,
			HttpVerb method = HttpVerb.Post,
			EncType? encType = null,
			object htmlAttributes = null,
			bool async = false,
			string hiddenFormTargetClass = "js-hidden-form",
			string controllerContainerSelector = "body",
			string tagElement = "form")
		{
			return new FormBinderFactoryForList<IList<TModel>, TModel>(helper, formUniqueId, action, controller, method, encType, async, htmlAttributes, hiddenFormTargetClass, controllerContainerSelector, tagElement);
		}


		/// <summary>
		/// Same as the IEnumerable overload, but for views whose model is declared exactly as
		/// IReadOnlyList&lt;TModel&gt;.
		/// </summary>
		public static FormBinderFactoryForList<IReadOnlyList<TModel>, TModel> BeginClientForm<TModel, TUnwrapped>(
			this HtmlHelper<IReadOnlyList<TModel>> helper,
			string formUniqueId = null,
			string action = null,
			string controller = null,
			HttpVerb method = HttpVerb.Post,
			EncType? encType = null,
			object htmlAttributes = null,
			bool async = false,
			string hiddenFormTargetClass = "js-hidden-form",
			string controllerContainerSelector = "body",
			string tagElement = "form")
		{
			return new FormBinderFactoryForList<IReadOnlyList<TModel>, TModel>(helper, formUniqueId, action, controller, method, encType, async, htmlAttributes, hiddenFormTargetClass, controllerContainerSelector, tagElement);
		}

		/// <summary>
		/// Same as the IEnumerable overload, but for views whose model is declared exactly as
		/// ICollection&lt;TModel&gt;.
		/// </summary>
		public static FormBinderFactoryForList<ICollection<TModel>, TModel> BeginClientForm<TModel, TUnwrapped>(
			this HtmlHelper<ICollection<TModel>> helper,
			string formUniqueId = null,
			string action = null,
			string controller = null,
			HttpVerb method = HttpVerb.Post,
			EncType? encType = null,
			object htmlAttributes = null,
			bool async = false,
			string hiddenFormTargetClass = "js-hidden-form",
			string controllerContainerSelector = "body",
			string tagElement = "form")
		{
			return new FormBinderFactoryForList<ICollection<TModel>, TModel>(helper, formUniqueId, action, controller, method, encType, async, htmlAttributes, hiddenFormTargetClass, controllerContainerSelector, tagElement);
		}

		/// <summary>
		/// Same as the IEnumerable overload, but for views whose model is declared exactly as
		/// IReadOnlyCollection&lt;TModel&gt;.
		/// </summary>
		public static FormBinderFactoryForList<IReadOnlyCollection<TModel>, TModel> BeginClientForm<TModel, TUnwrapped>(
			this HtmlHelper<IReadOnlyCollection<TModel>> helper,
			string formUniqueId = null,
			string action = null,
			string controller = null,
			HttpVerb method = HttpVerb.Post,
			EncType? encType = null,
			object htmlAttributes = null,
			bool async = false,
			string hiddenFormTargetClass = "js-hidden-form",
			string controllerContainerSelector = "body",
			string tagElement = "form")
		{
			return new FormBinderFactoryForList<IReadOnlyCollection<TModel>, TModel>(helper, formUniqueId, action, controller, method, encType, async, htmlAttributes, hiddenFormTargetClass, controllerContainerSelector, tagElement);
		}

		/// <summary>
		/// Same as the IEnumerable overload, but for views whose model is declared exactly as
		/// ISet&lt;TModel&gt;.
		/// </summary>
		public static FormBinderFactoryForList<ISet<TModel>, TModel> BeginClientForm<TModel, TUnwrapped>(
			this HtmlHelper<ISet<TModel>> helper,
			string formUniqueId = null,
			string action = null,
			string controller = null,
			HttpVerb method = HttpVerb.Post,
			EncType? encType = null,
			object htmlAttributes = null,
			bool async = false,
			string hiddenFormTargetClass = "js-hidden-form",
			string controllerContainerSelector = "body",
			string tagElement = "form")
		{
			return new FormBinderFactoryForList<ISet<TModel>, TModel>(helper, formUniqueId, action, controller, method, encType, async, htmlAttributes, hiddenFormTargetClass, controllerContainerSelector, tagElement);
		}

		/// <summary>
		/// Concrete List&lt;TModel&gt; views need their own overload, because an
		/// HtmlHelper&lt;List&lt;X&gt;&gt; does not convert to HtmlHelper&lt;IList&lt;X&gt;&gt;.
		/// </summary>
		public static FormBinderFactoryForList<List<TModel>, TModel> BeginClientForm<TModel, TUnwrapped>(
			this HtmlHelper<List<TModel>> helper,
			string formUniqueId = null,
			string action = null,
			string controller = null,
			HttpVerb method = HttpVerb.Post,
			EncType? encType = null,
			object htmlAttributes = null,
			bool async = false,
			string hiddenFormTargetClass = "js-hidden-form",
			string controllerContainerSelector = "body",
			string tagElement = "form")
		{
			return new FormBinderFactoryForList<List<TModel>, TModel>(helper, formUniqueId, action, controller, method, encType, async, htmlAttributes, hiddenFormTargetClass, controllerContainerSelector, tagElement);
		}

		/// <summary>
		/// Concrete HashSet&lt;TModel&gt; views need their own overload for the same reason.
		/// </summary>
		public static FormBinderFactoryForList<HashSet<TModel>, TModel> BeginClientForm<TModel, TUnwrapped>(
			this HtmlHelper<HashSet<TModel>> helper,
			string formUniqueId = null,
			string action = null,
			string controller = null,
			HttpVerb method = HttpVerb.Post,
			EncType? encType = null,
			object htmlAttributes = null,
			bool async = false,
			string hiddenFormTargetClass = "js-hidden-form",
			string controllerContainerSelector = "body",
			string tagElement = "form")
		{
			return new FormBinderFactoryForList<HashSet<TModel>, TModel>(helper, formUniqueId, action, controller, method, encType, async, htmlAttributes, hiddenFormTargetClass, controllerContainerSelector, tagElement);
		}



		/// <summary>
		/// Starts an element chain from a form binder factory. It creates a renderer over the
		/// factory's Html helper, mappings and bindable root, with null as the last constructor
		/// argument, and then binds the selected member through ThenBind. The returned renderer can
		/// keep chaining ThenBind calls.
		/// </summary>
		public static ElementRenderer<TModel, TUnwrappedModel, HtmlHelper<TModel>> Bind<TProperty, TModel, TUnwrappedModel, TRootBindable>(
			this BaseFormBinderFactory<TModel, TUnwrappedModel, TRootBindable, HtmlHelper<TModel>> formBinder,
			Expression<Func<TUnwrappedModel, TProperty>> property)
			where TRootBindable : IBindable<TUnwrappedModel>
		{
			// Each call builds a new renderer, so separate Bind calls on the same factory do not
			// share chain state, only the factory's mappings and root.
			return new ElementRenderer<TModel, TUnwrappedModel>(formBinder.Html, formBinder.Mappings, formBinder.BindableRoot, null).ThenBind(property);
		}

		/// <summary>
		/// The collection-typed overloads pass the selector to ThenBind with its collection shape
		/// kept. The ThenBind overload that runs therefore matches the one C# picks here, and
		/// TProperty is inferred as the element type, not the whole collection. This overload
		/// covers ICollection&lt;TProperty&gt; members.
		/// </summary>
		public static ElementRenderer<TModel, TUnwrappedModel, HtmlHelper<TModel>> Bind<TProperty, TModel, TUnwrappedModel, TRootBindable>(
			this BaseFormBinderFactory<TModel, TUnwrappedModel, TRootBindable, HtmlHelper<TModel>> formBinder,
			Expression<Func<TUnwrappedModel, ICollection<TProperty>>> property)
			where TRootBindable : IBindable<TUnwrappedModel>
		{
			return new ElementRenderer<TModel, TUnwrappedModel>(formBinder.Html, formBinder.Mappings, formBinder.BindableRoot, null).ThenBind(property);
		}

		/// <summary>
		/// Covers members declared as IEnumerable&lt;TProperty&gt;, forwarding the selector
		/// unchanged.
		/// </summary>
		public static ElementRenderer<TModel, TUnwrappedModel, HtmlHelper<TModel>> Bind<TProperty, TModel, TUnwrappedModel, TRootBindable>(
			this BaseFormBinderFactory<TModel, TUnwrappedModel, TRootBindable, HtmlHelper<TModel>> formBinder,
			Expression<Func<TUnwrappedModel, IEnumerable<TProperty>>> property)
			where TRootBindable : IBindable<TUnwrappedModel>
		{
			return new ElementRenderer<TModel, TUnwrappedModel>(formBinder.Html, formBinder.Mappings, formBinder.BindableRoot, null).ThenBind(property);
		}

		/// <summary>
		/// Covers members declared as IList&lt;TProperty&gt;, forwarding the selector unchanged.
		/// </summary>
		public static ElementRenderer<TModel, TUnwrappedModel, HtmlHelper<TModel>> Bind<TProperty, TModel, TUnwrappedModel, TRootBindable>(
			this BaseFormBinderFactory<TModel, TUnwrappedModel, TRootBindable, HtmlHelper<TModel>> formBinder,
			Expression<Func<TUnwrappedModel, IList<TProperty>>> property)
			where TRootBindable : IBindable<TUnwrappedModel>
		{
			return new ElementRenderer<TModel, TUnwrappedModel>(formBinder.Html, formBinder.Mappings, formBinder.BindableRoot, null).ThenBind(property);
		}

		/// <summary>
		/// Covers members declared as List&lt;TProperty&gt;, forwarding the selector unchanged.
		/// </summary>
		public static ElementRenderer<TModel, TUnwrappedModel, HtmlHelper<TModel>> Bind<TProperty, TModel, TUnwrappedModel, TRootBindable>(
			this BaseFormBinderFactory<TModel, TUnwrappedModel, TRootBindable, HtmlHelper<TModel>> formBinder,
			Expression<Func<TUnwrappedModel, List<TProperty>>> property)
			where TRootBindable : IBindable<TUnwrappedModel>
		{
			return new ElementRenderer<TModel, TUnwrappedModel>(formBinder.Html, formBinder.Mappings, formBinder.BindableRoot, null).ThenBind(property);
		}

		/// <summary>
		/// Covers members declared as ISet&lt;TProperty&gt;, forwarding the selector unchanged.
		/// </summary>
		public static ElementRenderer<TModel, TUnwrappedModel, HtmlHelper<TModel>> Bind<TProperty, TModel, TUnwrappedModel, TRootBindable>(
			this BaseFormBinderFactory<TModel, TUnwrappedModel, TRootBindable, HtmlHelper<TModel>> formBinder,
			Expression<Func<TUnwrappedModel, ISet<TProperty>>> property)
			where TRootBindable : IBindable<TUnwrappedModel>
		{
			return new ElementRenderer<TModel, TUnwrappedModel>(formBinder.Html, formBinder.Mappings, formBinder.BindableRoot, null).ThenBind(property);
		}

		/// <summary>
		/// Covers members declared as HashSet&lt;TProperty&gt;, forwarding the selector unchanged.
		/// </summary>
		public static ElementRenderer<TModel, TUnwrappedModel, HtmlHelper<TModel>> Bind<TProperty, TModel, TUnwrappedModel, TRootBindable>(
			this BaseFormBinderFactory<TModel, TUnwrappedModel, TRootBindable, HtmlHelper<TModel>> formBinder,
			Expression<Func<TUnwrappedModel, HashSet<TProperty>>> property)
			where TRootBindable : IBindable<TUnwrappedModel>
		{
			return new ElementRenderer<TModel, TUnwrappedModel>(formBinder.Html, formBinder.Mappings, formBinder.BindableRoot, null).ThenBind(property);
		}




		/// <summary>
		/// Returns a renderer with nothing bound yet, so the caller can start the chain with its
		/// own ThenBind calls.
		/// </summary>
		public static ElementRenderer<TModel, TUnwrappedModel, HtmlHelper<TModel>> Bind<TModel, TUnwrappedModel, TRootBindable>(
			this BaseFormBinderFactory<TModel, TUnwrappedModel, TRootBindable, HtmlHelper<TModel>> formBinder)
			where TRootBindable : IBindable<TUnwrappedModel>
		{
			return new ElementRenderer<TModel, TUnwrappedModel>(formBinder.Html, formBinder.Mappings, formBinder.BindableRoot, null);
		}


		/// <summary>
		/// Returns the OnChangeEvent of the bindable registered under the selected member's name.
		/// For example, () =&gt; Model.Address.City looks up "City". Any two paths that end in the
		/// same member name share one entry.
		/// </summary>
		public static string GetExpectedChangeEventFor<T>(this HtmlHelper htmlHelper, Expression<Func<T>> selectorExpression)
		{
			// If the Items entry is missing or is not this dictionary type, the "as" cast gives
			// null, and the lookup further down then throws NullReferenceException.
			IDictionary<string, IBindable> bindables = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
			if (selectorExpression == null)
				throw new ArgumentNullException("selectorExpression");

			// The selector body must be a direct member access. A method call, or a boxed
			// value-type member (which the compiler wraps in a Convert node), is rejected here.
			MemberExpression me = selectorExpression.Body as MemberExpression;
			if (me == null)
				throw new ArgumentException("The body must be a member expression");
			string key = me.Member.Name;

			// The dictionary indexer throws KeyNotFoundException when no bindable has this name,
			// because this method has no fallback to the unused store or ViewData.
			return bindables[key].OnChangeEvent;
		}


		/// <summary>
		/// Resolves the bindable for a scalar member. The registered bindables are checked first,
		/// then the unused entries keyed by full path, then ViewData.
		/// </summary>
		public static BindableObject<T> GetBindableFor<T>(this HtmlHelper htmlHelper, Expression<Func<T>> selectorExpression)
		{
			// If the registry entry is absent from Items, bindables is null, and the ContainsKey
			// check throws before either fallback is tried.
			IDictionary<string, IBindable> bindables = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
			if (selectorExpression == null)
				throw new ArgumentNullException("selectorExpression");

			MemberExpression me = selectorExpression.Body as MemberExpression;
			if (me == null)
				throw new ArgumentException("The body must be a member expression");
			string key = me.Member.Name;

			// The "as" cast returns null when the registered bindable has a different type, for
			// example a list under a scalar selector. In that case the lookup stops here with null
			// and does not fall through to the other sources.
			if (bindables.ContainsKey(key))
				return bindables[key] as BindableObject<T>;
			// The fallback key is the full property path without its leading "Model.", e.g.
			// Model.Address.City gives Address.City.
			key = Regex.Replace(selectorExpression.GetFullPropertyName(), @"^Model\.", string.Empty);
			// A missing or differently typed store comes back as null, and unusedOrViewData then
			// skips straight to ViewData.
			IDictionary<string, DynamicJsonObject> _unusedBindabBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
			// A static cast from DynamicJsonObject to BindableObject<T> would not compile. Going
			// through dynamic defers the conversion to the runtime binder, which throws
			// RuntimeBinderException if no conversion applies.
			return (BindableObject<T>)unusedOrViewData(htmlHelper, _unusedBindabBin, key, me.Member.Name);
		}


		/// <summary>
		/// Resolves a List&lt;T&gt; member with the same three-step lookup as the scalar overload.
		/// The result is a BindableList&lt;T&gt;, both from the registry (by "as") and from the
		/// fallbacks (by a runtime cast of the dynamic value).
		/// </summary>
		public static BindableList<T> GetBindableFor<T>(this HtmlHelper htmlHelper, Expression<Func<List<T>>> selectorExpression)
		{
			IDictionary<string, IBindable> bindables = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
			if (selectorExpression == null)
				throw new ArgumentNullException("selectorExpression");

			MemberExpression me = selectorExpression.Body as MemberExpression;
			if (me == null)
				throw new ArgumentException("The body must be a member expression");
			string key = me.Member.Name;

			if (bindables.ContainsKey(key))
				return bindables[key] as BindableList<T>;
			key = Regex.Replace(selectorExpression.GetFullPropertyName(), @"^Model\.", string.Empty);
			IDictionary<string, DynamicJsonObject> _unusedBindabBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
			// The dynamic value is cast at run time. If the stored value does not convert to
			// BindableList<T>, a RuntimeBinderException is raised here instead of returning null
			// as the registry branch does.
			return (BindableList<T>)unusedOrViewData(htmlHelper, _unusedBindabBin, key, me.Member.Name);
		}

		/// <summary>
		/// HashSet&lt;T&gt; members also resolve to BindableList&lt;T&gt;. Only the selector type
		/// differs from the List&lt;T&gt; overload.
		/// </summary>
		public static BindableList<T> GetBindableFor<T>(this HtmlHelper htmlHelper, Expression<Func<HashSet<T>>> selectorExpression)
		{
			IDictionary<string, IBindable> bindables = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
			if (selectorExpression == null)
				throw new ArgumentNullException("selectorExpression");

			MemberExpression me = selectorExpression.Body as MemberExpression;
			if (me == null)
				throw new ArgumentException("The body must be a member expression");
			string key = me.Member.Name;

			if (bindables.ContainsKey(key))
				return bindables[key] as BindableList<T>;
			key = Regex.Replace(selectorExpression.GetFullPropertyName(), @"^Model\.", string.Empty);
			IDictionary<string, DynamicJsonObject> _unusedBindabBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
			return (BindableList<T>)unusedOrViewData(htmlHelper, _unusedBindabBin, key, me.Member.Name);
		}


		/// <summary>
		/// ICollection&lt;T&gt; selector. The lookup order is the same: member name first, then the
		/// full path, then ViewData.
		/// </summary>
		public static BindableList<T> GetBindableFor<T>(this HtmlHelper htmlHelper, Expression<Func<ICollection<T>>> selectorExpression)
		{
			IDictionary<string, IBindable> bindables = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
			if (selectorExpression == null)
				throw new ArgumentNullException("selectorExpression");

			MemberExpression me = selectorExpression.Body as MemberExpression;
			if (me == null)
				throw new ArgumentException("The body must be a member expression");
			string key = me.Member.Name;

			if (bindables.ContainsKey(key))
				return bindables[key] as BindableList<T>;
			key = Regex.Replace(selectorExpression.GetFullPropertyName(), @"^Model\.", string.Empty);
			IDictionary<string, DynamicJsonObject> _unusedBindabBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
			// Same runtime conversion as in the other collection overloads: an unconvertible
			// fallback value throws, while a null ViewData value comes back as null.
			return (BindableList<T>)unusedOrViewData(htmlHelper, _unusedBindabBin, key, me.Member.Name);
		}

		/// <summary>
		/// IEnumerable&lt;T&gt; members use the same member-name, then full-path, then ViewData
		/// lookup.
		/// </summary>
		public static BindableList<T> GetBindableFor<T>(this HtmlHelper htmlHelper, Expression<Func<IEnumerable<T>>> selectorExpression)
		{
			IDictionary<string, IBindable> bindables = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
			if (selectorExpression == null)
				throw new ArgumentNullException("selectorExpression");

			MemberExpression me = selectorExpression.Body as MemberExpression;
			if (me == null)
				throw new ArgumentException("The body must be a member expression");
			string key = me.Member.Name;

			if (bindables.ContainsKey(key))
				return bindables[key] as BindableList<T>;
			key = Regex.Replace(selectorExpression.GetFullPropertyName(), @"^Model\.", string.Empty);
			IDictionary<string, DynamicJsonObject> _unusedBindabBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
			return (BindableList<T>)unusedOrViewData(htmlHelper, _unusedBindabBin, key, me.Member.Name);
		}

		/// <summary>
		/// IList&lt;T&gt; members use the same member-name, then full-path, then ViewData lookup.
		/// </summary>
		public static BindableList<T> GetBindableFor<T>(this HtmlHelper htmlHelper, Expression<Func<IList<T>>> selectorExpression)
		{
			IDictionary<string, IBindable> bindables = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
			if (selectorExpression == null)
				throw new ArgumentNullException("selectorExpression");

			MemberExpression me = selectorExpression.Body as MemberExpression;
			if (me == null)
				throw new ArgumentException("The body must be a member expression");
			string key = me.Member.Name;

			if (bindables.ContainsKey(key))
				return bindables[key] as BindableList<T>;
			key = Regex.Replace(selectorExpression.GetFullPropertyName(), @"^Model\.", string.Empty);
			IDictionary<string, DynamicJsonObject> _unusedBindabBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
			return (BindableList<T>)unusedOrViewData(htmlHelper, _unusedBindabBin, key, me.Member.Name);
		}

		/// <summary>
		/// ISet&lt;T&gt; members use the same member-name, then full-path, then ViewData lookup.
		/// </summary>
		public static BindableList<T> GetBindableFor<T>(this HtmlHelper htmlHelper, Expression<Func<ISet<T>>> selectorExpression)
		{
			IDictionary<string, IBindable> bindables = htmlHelper.ViewContext.HttpContext.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>;
			if (selectorExpression == null)
				throw new ArgumentNullException("selectorExpression");

			MemberExpression me = selectorExpression.Body as MemberExpression;
			if (me == null)
				throw new ArgumentException("The body must be a member expression");
			string key = me.Member.Name;

			if (bindables.ContainsKey(key))
				return bindables[key] as BindableList<T>;
			key = Regex.Replace(selectorExpression.GetFullPropertyName(), @"^Model\.", string.Empty);
			IDictionary<string, DynamicJsonObject> _unusedBindabBin = htmlHelper.ViewContext.HttpContext.Items["_unusedBindabBin"] as IDictionary<string, DynamicJsonObject>;
			return (BindableList<T>)unusedOrViewData(htmlHelper, _unusedBindabBin, key, me.Member.Name);
		}

		/// <summary>
		/// The last sources of the parameterless lookups, as in the model-property lookups: the
		/// unused entry under the path when the store holds it, else the ViewData entry named
		/// like the member, ignoring case. An unknown name throws with the name.
		/// </summary>
		private static dynamic unusedOrViewData(HtmlHelper htmlHelper, IDictionary<string, DynamicJsonObject> unusedBindabBin, string path, string name)
		{
			// The unused store is keyed by full path, such as "Address.City", while ViewData is
			// searched by the bare member name, "City". A null store simply skips this step.
			if (unusedBindabBin != null && unusedBindabBin.ContainsKey(path))
				return unusedBindabBin[path];
			// Both sides are lowercased before comparing, so "city" and "City" match. If several
			// keys differ only by case, the first one the enumeration returns is used.
			var viewDataKey = htmlHelper.ViewData.Keys.FirstOrDefault(f => f.ToLower() == name.ToLower());
			// When ViewData has no matching key, this throws NullReferenceException with the
			// member name as its message, which shows which lookup failed.
			if (viewDataKey == null)
				throw new NullReferenceException(name);
			// Returns the ViewData value as is. Because the return type is dynamic, the caller's
			// cast decides at run time whether the value converts to the requested bindable type.
			return htmlHelper.ViewData[viewDataKey];
		}
	}
}
