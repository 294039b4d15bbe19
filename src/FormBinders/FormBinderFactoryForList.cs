/*
 * Builds the form binder factory for a view whose model is a sequence. The root bindable is
 * whatever requestModel returns for the request. Only when that is null is a new visible list made
 * from the view's model, named "model" with an empty path, so a form inside an outer binding keeps
 * the outer root and its path.
 */
using System.Collections.Generic;
using Forms.FormBinders;
using System.Web.Mvc;

namespace Forms.Mvc.FormBinders
{
    public class FormBinderFactoryForList<TList, TModel> : BaseFormBinderFactory<TList, TModel, BindableList<TModel>, HtmlHelper<TList>>
        where TList : IEnumerable<TModel>
    {
        public FormBinderFactoryForList(HtmlHelper<TList> html, string formUniqueId, string action, string controller, HttpVerb method, EncType? encType, bool async, object htmlAttributes, string hiddenFormTargetClass, string controllerContainerSelector, string tagElement)
            : base(html, requestModel<BindableList<TModel>>(html) ?? new BindableList<TModel>(html.ViewData.Model, string.Empty, null, "model", true),
                formUniqueId, action, controller, method, encType, async, htmlAttributes, hiddenFormTargetClass, controllerContainerSelector, tagElement)
        {
        }
    }
}
