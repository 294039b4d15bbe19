/*
 * Builds the form binder factory for a view over one object. The root is whatever requestModel
 * returns for the request. Only on null is a new visible BindableObject made around the view's
 * model, named "model" with an empty path.
 */
using Forms.FormBinders;
using System.Web.Mvc;

namespace Forms.Mvc.FormBinders
{
    public class FormBinderFactoryForObject<TModel> : BaseFormBinderFactory<TModel, TModel, BindableObject<TModel>, HtmlHelper<TModel>>
    {
        public FormBinderFactoryForObject(HtmlHelper<TModel> html, string formUniqueId, string action, string controller, HttpVerb method, EncType? encType, bool async, object htmlAttributes, string hiddenFormTargetClass, string controllerContainerSelector, string tagElement)
            : base(html, requestModel<BindableObject<TModel>>(html) ?? new BindableObject<TModel>(html.ViewData.Model, string.Empty, null, "model", true),
                formUniqueId, action, controller, method, encType, async, htmlAttributes, hiddenFormTargetClass, controllerContainerSelector, tagElement)
        {
        }
    }
}
