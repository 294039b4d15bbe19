using System;
using Forms.FormBinders;
using System.Web.Mvc;

namespace Forms.Mvc.FormBinders
{
    /// <summary>
    /// Begins a client form as MVC's BeginForm does: the constructor writes the opening tag to the
    /// view's writer and Dispose writes the closing one, so it is used in a using block.
    /// </summary>
    public abstract class BaseFormBinderFactory<TModel, TUnwrapped, TRootBindable, THtml> : IDisposable
        where TRootBindable : IBindable<TUnwrapped>
        where THtml : HtmlHelper
    {
        private static readonly string[] _encTypes = { "application/x-www-form-urlencoded", "multipart/form-data", "text/plain" };
        private readonly TagBuilder _tag;

        protected BaseFormBinderFactory(THtml html, TRootBindable bindableRoot, string formUniqueId, string action, string controller, HttpVerb method, EncType? encType, bool async, object htmlAttributes, string hiddenFormTargetClass, string controllerContainerSelector, string tagElement)
        {
            Html = html;
            BindableRoot = bindableRoot;
            Mappings = bindableRoot.MappingStore;

            _tag = new TagBuilder(tagElement);
            _tag.MergeAttributes(HtmlHelper.AnonymousObjectToHtmlAttributes(htmlAttributes));
            if (formUniqueId != null)
                _tag.MergeAttribute("id", formUniqueId, true);
            _tag.MergeAttribute("action", UrlHelper.GenerateUrl(null, action, controller, null, html.RouteCollection, html.ViewContext.RequestContext, true), true);
            _tag.MergeAttribute("method", method.ToString().ToLowerInvariant(), true);
            if (encType.HasValue)
                _tag.MergeAttribute("enctype", _encTypes[(int)encType.Value], true);
            _tag.MergeAttribute("data-async", async ? "true" : "false", true);
            _tag.MergeAttribute("data-hidden-form-target-class", hiddenFormTargetClass, true);
            _tag.MergeAttribute("data-controller-container-selector", controllerContainerSelector, true);
            html.ViewContext.Writer.Write(_tag.ToString(TagRenderMode.StartTag));
        }

        public THtml Html { get; private set; }
        public MappingStore Mappings { get; private set; }
        public TRootBindable BindableRoot { get; private set; }

        public void Dispose()
        {
            Html.ViewContext.Writer.Write(_tag.ToString(TagRenderMode.EndTag));
        }

        /// <summary>
        /// The request's "model" bindable where it is of the wanted type, so that paths carry on
        /// from it.
        /// </summary>
        protected static T requestModel<T>(HtmlHelper html) where T : class, IBindable
        {
            var context = html.ViewContext.HttpContext.Items["_bindablePathDictionary"] as BindingContext;
            return context != null && context.ContainsKey("model") ? context["model"] as T : null;
        }
    }
}
