/*
 * Extension methods that build an ElementRenderer over a view's bindable model, handing it the
 * helper, the bindable's MappingStore and the bindable itself. For a BindableList,
 * ConfigureRenderer returns a per-item factory: each call selects the item on the list, builds a
 * fresh renderer and reapplies the same options. The list overload of GetRenderer builds a
 * renderer with no HtmlHelper.
 */
using Forms.FormBinders;
using System;
using System.Linq.Expressions;
using System.Web.Mvc;

namespace Forms.Mvc.Helpers
{
    public static class ElementRendererHelpers
    {
        public static Mvc.FormBinders.ElementRenderer<BindableObject<TModel>, TModel> GetRenderer<TModel>(this HtmlHelper<BindableObject<TModel>> htmlHelper)
        {
            var modelBindable = htmlHelper.ViewData.Model;
            return new FormBinders.ElementRenderer<BindableObject<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
        }

        public static Func<TModel, Mvc.FormBinders.ElementRenderer<BindableList<TModel>, TModel>> ConfigureRenderer<TModel>(this HtmlHelper<BindableList<TModel>> htmlHelper, Action<FormBinders.ElementRenderer<BindableList<TModel>, TModel>> options)
        {
            var modelBindable = htmlHelper.ViewData.Model;
            var renderer = new FormBinders.ElementRenderer<BindableList<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
            options(renderer);
            return (model) =>
                {
                    // The current item is set only while the renderer is built and configured; the
                    // scope closes before the renderer is returned.
                    using (modelBindable.WithCurrentItem(model))
                    {
                        var renderer1 = new FormBinders.ElementRenderer<BindableList<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
                        options(renderer1);
                        return renderer1;
                    }
                };
        }

        public static FormBinders.ElementRenderer<BindableList<TModel>, TModel> GetRenderer<TModel>(this BindableList<TModel> bindableList)
        {
            return new FormBinders.ElementRenderer<BindableList<TModel>, TModel>(null, bindableList.MappingStore, bindableList);
        }
    }
}
