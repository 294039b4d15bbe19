/*
 * Extension methods that render a child action or a partial template for an ElementRenderer while
 * its bindables are published in the request's BindingContext, the object the JSON model binder
 * keeps in HttpContext.Items under "_bindablePathDictionary". Action and Template push a scope on
 * that context, add the bindable flagged IsModel under "model" and every other one under its Name,
 * render, then pop in a finally block. HasAction can run first to change the model's flag and hand
 * the model's related paths to the other bindables.
 */
using Forms.FormBinders;
using Forms.Reflection;
using System.Linq;
using System.Web;
using System.Web.Mvc;
using System.Web.Mvc.Html;
using System.Web.Routing;

namespace Forms.Mvc.Helpers
{
    public static class ElementRendererPartialHelpers
    {
        public static ElementRenderer<TModel, TUnwrappedModel, HtmlHelper<TModel>> HasAction<TModel, TUnwrappedModel>(this ElementRenderer<TModel, TUnwrappedModel, HtmlHelper<TModel>> renderer, bool isModel = false)
        {
            // Single throws unless exactly one bindable is flagged IsModel, so after
            // HasAction(false) a second HasAction or a Template call on the same renderer throws.
            var model = renderer.Bindables.Single(q => q.IsModel);
            var otherBindables = renderer.Bindables.Where(q => !q.IsModel).ToList();
            // With the default false, Action passes the former model bindable under its Name
            // instead of "model".
            model.IsModel = isModel;

            foreach (var item in otherBindables)
            {
                item.SetPaths(model.RelatedPaths);
            }
            return renderer;
        }

        public static IHtmlString Action<TModel, TUnwrappedModel>(this ElementRenderer<TModel, TUnwrappedModel, HtmlHelper<TModel>> renderer, string actionName)
        {
            IHtmlString result = null;

            var bindingContext = (renderer.Html.ViewContext.HttpContext.Items["_bindablePathDictionary"] as BindingContext);
            bindingContext.Push();
            var routeValueDictionary = new RouteValueDictionary();
            foreach (var bindable in renderer.Bindables)
            {
                if (bindable.IsModel)
                {
                    bindingContext.Add("model", bindable);
                    // Route values carry the bindables to the child action, where the JSON binder
                    // reads them back by key; a duplicate Name makes Add throw.
                    routeValueDictionary.Add("model", bindable);
                }
                else
                {
                    bindingContext.Add(bindable.Name, bindable);
                    routeValueDictionary.Add(bindable.Name, bindable);
                }
            }
            // The pushed scope is popped even when Html.Action throws.
            try
            {
                result = renderer.Html.Action(actionName, routeValueDictionary);
            }
            finally
            {
                bindingContext.Pop();
            }
            return result;
        }

        public static IHtmlString Template<TModel, TUnwrappedModel>(this ElementRenderer<TModel, TUnwrappedModel, HtmlHelper<TModel>> renderer, string templateName, object tempViewBag = null)
        {
            // Example: templateName "Address" is looked up as the partial view "Templates/Address"
            // through the registered view engines.
            var controlBasePath = $"Templates/{templateName}";
            IHtmlString result = null;
            var bindingContext = (renderer.Html.ViewContext.HttpContext.Items["_bindablePathDictionary"] as BindingContext);
            bindingContext.Push();
            try
            {
                var controllerContext = renderer.Html.ViewContext.Controller.ControllerContext;
                var model = renderer.Bindables.Single(q => q.IsModel);
                // The template's model is the bindable itself, not its unwrapped value.
                var viewDataDictionary = new ViewDataDictionary<IBindable>(model);
                bindingContext.Add("model", model);

                var tempData = renderer.Html.ViewContext.TempData;

                using (var writer = new System.IO.StringWriter())
                {
                    var viewResult = ViewEngines.Engines.FindPartialView(controllerContext, controlBasePath);
                    var viewContext = new ViewContext(controllerContext, viewResult.View, viewDataDictionary, tempData, writer);
                    // Properties of tempViewBag are copied into ViewData before the bindables, so
                    // a property named like a bindable makes the later Add throw.
                    if (tempViewBag != null)
                    {
                        var expando = ReflectionUtils.ToDictionary(tempViewBag);
                        foreach (var kvp in expando)
                        {
                            viewContext.ViewData.Add(kvp.Key, kvp.Value);
                        }
                    }
                    foreach (var bindable in renderer.Bindables.Where(q => !q.IsModel))
                    {
                        viewContext.ViewData.Add(bindable.Name, bindable);
                        bindingContext.Add(bindable.Name, bindable);
                    }
                    viewResult.View.Render(viewContext, writer);
                    // The view writes into the StringWriter, and its text is returned as an
                    // already-encoded HTML string.
                    result = MvcHtmlString.Create(writer.GetStringBuilder().ToString());
                }
            }
            finally
            {
                bindingContext.Pop();
            }
            return result;
        }
    }
}
