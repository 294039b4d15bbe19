using Forms.FormBinders;
using System.Web.Mvc;

namespace Forms.Mvc.FormBinders
{
    public class ElementRenderer<TModel, TUnwrapped> : ElementRenderer<TModel, TUnwrapped, HtmlHelper<TModel>>
    {
        /// <summary>
        /// Starts with the root bindable bound and flagged as the model.
        /// </summary>
        public ElementRenderer(HtmlHelper<TModel> html, MappingStore mappings, IBindable<TUnwrapped> root)
            : base(html, mappings, root, root)
        {
        }

        /// <summary>
        /// Starts with the given bindable bound as the model, or with nothing bound when it is
        /// null.
        /// </summary>
        public ElementRenderer(HtmlHelper<TModel> html, MappingStore mappings, IBindable<TUnwrapped> root, IBindable model)
            : base(html, mappings, root, model)
        {
        }
    }
}
