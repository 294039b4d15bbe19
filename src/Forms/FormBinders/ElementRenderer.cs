/*
 * Works as a chain. The constructor marks the request's model bindable IsModel and puts it first.
 * Each ThenBind reads one member off the root's current value and appends a child bindable.
 * ToHtmlString then writes three hidden fields for every entry, in order. Collection-typed members
 * become BindableList children, any other member becomes a BindableObject, and every child copies
 * the root's visibility.
 */
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Text;
using System.Web;
using Forms.Reflection;
using Newtonsoft.Json;

namespace Forms.FormBinders
{
    /// <summary>
    /// Binds members of the root bindable's current value and renders every bindable it holds as
    /// the hidden fields that the JSON model binder reads back: "_view.{key}" with the value as
    /// JSON, "_view.{key}.fullpath" with the path as a JSON string and "_view.{key}.visible". The
    /// key is "model" for the bindable flagged IsModel and its name for the others.
    /// </summary>
    public class ElementRenderer<TModel, TUnwrapped, THtml> : IHtmlString
    {
        public ElementRenderer(THtml html, MappingStore mappings, IBindable<TUnwrapped> root, IBindable model)
        {
            Html = html;
            Mappings = mappings;
            Root = root;
            Bindables = new List<IBindable>();
            // Without a model bindable the list starts empty, and ToHtmlString writes only the
            // children.
            if (model != null)
            {
                model.IsModel = true;
                Bindables.Add(model);
            }
        }

        public THtml Html { get; private set; }
        public MappingStore Mappings { get; private set; }
        public IBindable<TUnwrapped> Root { get; private set; }
        public List<IBindable> Bindables { get; private set; }

        public ElementRenderer<TModel, TUnwrapped, THtml> ThenBind<P>(Expression<Func<TUnwrapped, P>> property)
        {
            return bind(property, (value, path, name) => new BindableObject<P>(value, path, Mappings, name, Root.IsVisible));
        }

        public ElementRenderer<TModel, TUnwrapped, THtml> ThenBind<P>(Expression<Func<TUnwrapped, ICollection<P>>> property)
        {
            return bind(property, newList<P>);
        }

        public ElementRenderer<TModel, TUnwrapped, THtml> ThenBind<P>(Expression<Func<TUnwrapped, IEnumerable<P>>> property)
        {
            return bind(property, newList<P>);
        }

        public ElementRenderer<TModel, TUnwrapped, THtml> ThenBind<P>(Expression<Func<TUnwrapped, IList<P>>> property)
        {
            return bind(property, newList<P>);
        }

        public ElementRenderer<TModel, TUnwrapped, THtml> ThenBind<P>(Expression<Func<TUnwrapped, List<P>>> property)
        {
            return bind(property, newList<P>);
        }

        public ElementRenderer<TModel, TUnwrapped, THtml> ThenBind<P>(Expression<Func<TUnwrapped, ISet<P>>> property)
        {
            return bind(property, newList<P>);
        }

        public ElementRenderer<TModel, TUnwrapped, THtml> ThenBind<P>(Expression<Func<TUnwrapped, HashSet<P>>> property)
        {
            return bind(property, newList<P>);
        }

        private IBindable newList<P>(IEnumerable<P> values, string path, string name)
        {
            return new BindableList<P>(values, path, Mappings, name, Root.IsVisible);
        }

        /// <summary>
        /// The child's path is the root's path followed by the member path, and its name is the
        /// member's name.
        /// </summary>
        private ElementRenderer<TModel, TUnwrapped, THtml> bind<V>(Expression<Func<TUnwrapped, V>> property, Func<V, string, string, IBindable> create)
        {
            // Current is read at bind time, so with a list root the child takes its value from
            // whichever item is current at that moment.
            var owner = Root.Current;
            var memberPath = property.GetFullPropertyName();
            // Example: root path order.Lines and member Product give order.Lines.Product; an empty
            // root path gives just Product.
            var fullPath = Root.ParsedPath != string.Empty ? Root.ParsedPath + "." + memberPath : memberPath;
            // A null owner yields the member type's default instead of running the compiled
            // selector on null.
            var value = owner == null ? default(V) : ExpressionCache.CompileAndCache(property)(owner);
            // The value is computed before GetOrAdd is called, whether or not the factory runs.
            // Whatever GetOrAdd returns for this owner and path is what gets appended.
            Bindables.Add(Mappings.GetOrAdd(owner, fullPath, () => create(value, fullPath, property.GetLocalPropertyName())));
            return this;
        }

        public string ToHtmlString()
        {
            var html = new StringBuilder();
            foreach (var bindable in Bindables)
            {
                // Example: a child named Product holding Ink at path order.Lines.Product writes
                // three fields. _view.Product holds the JSON string "Ink", _view.Product.fullpath
                // holds the JSON string "order.Lines.Product", and _view.Product.visible holds
                // true. Two children with the same name write fields with the same names.
                var key = "_view." + (bindable.IsModel ? "model" : bindable.Name);
                appendHidden(html, key, JsonConvert.SerializeObject(bindable.Unwrapped));
                appendHidden(html, key + ".fullpath", JsonConvert.SerializeObject(bindable.ParsedPath));
                appendHidden(html, key + ".visible", bindable.IsVisible ? "true" : "false");
            }
            return html.ToString();
        }

        private static void appendHidden(StringBuilder html, string name, string value)
        {
            // Attribute-encoding both parts keeps the quotes inside JSON values from closing the
            // attribute, so a reader must HTML-decode them.
            html.AppendFormat("<input type=\"hidden\" name=\"{0}\" value=\"{1}\" />", HttpUtility.HtmlAttributeEncode(name), HttpUtility.HtmlAttributeEncode(value));
        }
    }
}
