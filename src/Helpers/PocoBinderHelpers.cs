/*
 * Extension methods that wrap an MVC HtmlHelper in an ElementRenderer in three shapes: one
 * renderer for the view's model, a factory that builds a configured renderer per collection item,
 * and a factory that runs a caller's function per item and returns its result. Each method gets a
 * bindable from the helper with GetBindableForModel and gives the helper, that bindable's
 * MappingStore and the bindable itself to the ElementRenderer constructor. The factory forms run
 * the caller's callback once at once, then on each call of the returned Func open a
 * WithCurrentItem scope on that same captured bindable, build a fresh renderer inside it and run
 * the callback again. The overloads differ only in the view model's collection type, since
 * HtmlHelper's type argument must match exactly for an overload to apply.
 */
using Forms.FormBinders;
using Forms.Mvc.FormBinders;
using System;
using System.Collections.Generic;
using System.Linq.Expressions;
using System.Web;
using System.Web.Mvc;

namespace Forms.Mvc.Helpers
{
    /// <summary>
    /// HtmlHelper&lt;T&gt; is a generic class and so invariant: an
    /// HtmlHelper&lt;List&lt;Foo&gt;&gt; cannot bind to the IEnumerable&lt;Foo&gt; overload, so
    /// each collection type needs its own overload for the element type Foo to be inferred. A model
    /// typed Foo[] matches none of the collection overloads and falls to the first GetRenderer with
    /// TModel = Foo[], whose item type is then the array itself.
    /// </summary>
    public static class PocoBinderHelpers
    {
        /// <summary>
        /// Converts a <see cref="HtmlHelper{TModel}"/> to <see cref="ElementRenderer{TModel, TModel}"/> and uses the model directly.
        /// </summary>
        public static ElementRenderer<TModel, TModel> GetRenderer<TModel>(this HtmlHelper<TModel> htmlHelper)
        {
            // For a plain model both type arguments are TModel, so the renderer treats the whole
            // model as its item. On an HtmlHelper<List<Foo>> C# picks the more specific List
            // overload below instead of this one.
            var modelBindable = htmlHelper.GetBindableForModel();
            // The MappingStore comes from the same bindable passed as the last argument, so
            // renderer and bindable work on one store.
            return new ElementRenderer<TModel, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
        }

        /// <summary>
        /// Convert a <see cref="HtmlHelper{IEnumerable{TModel}}"/> to an <see cref="ElementRenderer{IEnumerable{TModel}, TModel}"/>.
        /// </summary>
        public static ElementRenderer<IEnumerable<TModel>, TModel> GetRenderer<TModel>(this HtmlHelper<IEnumerable<TModel>> htmlHelper)
        {
            // The first type argument stays the view's collection type while the second is the
            // element type, so fields are described per item even though the helper is typed for
            // the whole sequence.
            var modelBindable = htmlHelper.GetBindableForModel();
            return new ElementRenderer<IEnumerable<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
        }

        /// <summary>
        /// Convert a <see cref="HtmlHelper{IList{TModel}}"/> to an <see cref="ElementRenderer{IList{TModel}, TModel}"/>.
        /// </summary>
        public static ElementRenderer<IList<TModel>, TModel> GetRenderer<TModel>(this HtmlHelper<IList<TModel>> htmlHelper)
        {
            // Same steps as the IEnumerable overload; only the exact declared model type
            // IList<TModel> selects this one.
            var modelBindable = htmlHelper.GetBindableForModel();
            return new ElementRenderer<IList<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
        }

        /// <summary>
        /// Convert a <see cref="HtmlHelper{ICollection{TModel}}"/> to an <see cref="ElementRenderer{ICollection{TModel}, TModel}"/>.
        /// </summary>
        public static ElementRenderer<ICollection<TModel>, TModel> GetRenderer<TModel>(this HtmlHelper<ICollection<TModel>> htmlHelper)
        {
            // Chosen when the view declares ICollection<TModel>; a view typed as List<TModel> does
            // not reach here because of invariance.
            var modelBindable = htmlHelper.GetBindableForModel();
            return new ElementRenderer<ICollection<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
        }

        /// <summary>
        /// Convert a <see cref="HtmlHelper{ISet{TModel}}"/> to an <see cref="ElementRenderer{ISet{TModel}, TModel}"/>.
        /// </summary>
        public static ElementRenderer<ISet<TModel>, TModel> GetRenderer<TModel>(this HtmlHelper<ISet<TModel>> htmlHelper)
        {
            // Chosen only for a model declared as ISet<TModel>; a HashSet<TModel> model goes to
            // its own overload further down.
            var modelBindable = htmlHelper.GetBindableForModel();
            return new ElementRenderer<ISet<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
        }

        /// <summary>
        /// Convert a <see cref="HtmlHelper{IReadOnlyCollection{TModel}}"/> to an <see cref="ElementRenderer{IReadOnlyCollection{TModel}, TModel}"/>.
        /// </summary>
        public static ElementRenderer<IReadOnlyCollection<TModel>, TModel> GetRenderer<TModel>(this HtmlHelper<IReadOnlyCollection<TModel>> htmlHelper)
        {
            // Chosen only for IReadOnlyCollection<TModel>; no item scope is opened here, so the
            // renderer sees no current item.
            var modelBindable = htmlHelper.GetBindableForModel();
            return new ElementRenderer<IReadOnlyCollection<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
        }

        /// <summary>
        /// Convert a <see cref="HtmlHelper{IReadOnlyList{TModel}}"/> to an <see cref="ElementRenderer{IReadOnlyList{TModel}, TModel}"/>.
        /// </summary>
        public static ElementRenderer<IReadOnlyList<TModel>, TModel> GetRenderer<TModel>(this HtmlHelper<IReadOnlyList<TModel>> htmlHelper)
        {
            // Chosen only for IReadOnlyList<TModel>; builds one renderer for the whole list with
            // no per-item scope.
            var modelBindable = htmlHelper.GetBindableForModel();
            return new ElementRenderer<IReadOnlyList<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
        }

        /// <summary>
        /// Convert a <see cref="HtmlHelper{List{TModel}}"/> to an <see cref="ElementRenderer{List{TModel}, TModel}"/>.
        /// </summary>
        public static ElementRenderer<List<TModel>, TModel> GetRenderer<TModel>(this HtmlHelper<List<TModel>> htmlHelper)
        {
            // Wins over the plain GetRenderer<TModel> overload for a List<Foo> model, because
            // List<TModel> is more specific than TModel.
            var modelBindable = htmlHelper.GetBindableForModel();
            return new ElementRenderer<List<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
        }

        /// <summary>
        /// Convert a <see cref="HtmlHelper{HashSet{TModel}}"/> to an <see cref="ElementRenderer{HashSet{TModel}, TModel}"/>.
        /// </summary>
        public static ElementRenderer<HashSet<TModel>, TModel> GetRenderer<TModel>(this HtmlHelper<HashSet<TModel>> htmlHelper)
        {
            // Chosen only for a model declared as HashSet<TModel>, the concrete set type, distinct
            // from ISet<TModel>.
            var modelBindable = htmlHelper.GetBindableForModel();
            return new ElementRenderer<HashSet<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
        }

        #region enumerables

        /// <summary>
        /// Convert a <see cref="HtmlHelper{List{TModel}}"/> to an <see cref="ElementRenderer{List{TModel}, TModel}"/>.
        /// </summary>
        public static Func<TModel, ElementRenderer<List<TModel>, TModel>> GetRenderer<TModel>(
            this HtmlHelper<List<TModel>> htmlHelper, Action<ElementRenderer<List<TModel>, TModel>> options)
        {
            // The bindable is obtained once and captured by the returned lambda, so every later
            // call for an item works on this one shared object.
            var modelBindable = htmlHelper.GetBindableForModel();
            // This renderer is built before any item scope exists and is used only as the target
            // of the first options call.
            var renderer = new ElementRenderer<List<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
            // Options runs here once, before any item is given; the renderer it configured is then
            // dropped, so only the callback's side effects remain. A null options throws
            // NullReferenceException here, before any Func is returned.
            options(renderer);

            // For a List of three items called once each, options runs four times in all: once
            // above and once per item.
            return model =>
            {
                // WithCurrentItem returns a disposable scope; the using disposes it when the
                // lambda returns, or when options throws, after options has run and before the
                // caller receives renderer2.
                using (modelBindable.WithCurrentItem(model))
                {
                    // A new renderer per item, built inside the scope, so options configures it
                    // while the bindable's current item is this model.
                    var renderer2 = new ElementRenderer<List<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
                    // The same options delegate is reused for every item; it must be prepared to
                    // run repeatedly against different current items.
                    options(renderer2);
                    return renderer2;
                }
            };
        }

        /// <summary>
        /// Convert a <see cref="HtmlHelper{IEnumerable{TModel}}"/> to an <see cref="ElementRenderer{IEnumerable{TModel}, TModel}"/>.
        /// </summary>
        public static Func<TModel, ElementRenderer<IEnumerable<TModel>, TModel>> GetRenderer<TModel>(
            this HtmlHelper<IEnumerable<TModel>> htmlHelper, Action<ElementRenderer<IEnumerable<TModel>, TModel>> options)
        {
            // Captured bindable shared by every call of the returned Func, as in the List overload
            // above.
            var modelBindable = htmlHelper.GetBindableForModel();
            var renderer = new ElementRenderer<IEnumerable<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
            // Eager first run with the sequence-level renderer; its configuration is not kept
            // beyond side effects.
            options(renderer);

            return model =>
            {
                // Each item gets its own scope on the shared bindable, ended as the lambda
                // returns.
                using (modelBindable.WithCurrentItem(model))
                {
                    // Constructed inside the scope so options sees the current item set by
                    // WithCurrentItem.
                    var renderer2 = new ElementRenderer<IEnumerable<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
                    options(renderer2);
                    return renderer2;
                }
            };
        }

        /// <summary>
        /// Convert a <see cref="HtmlHelper{ICollection{TModel}}"/> to an <see cref="ElementRenderer{ICollection{TModel}, TModel}"/>.
        /// </summary>
        public static Func<TModel, ElementRenderer<ICollection<TModel>, TModel>> GetRenderer<TModel>(
            this HtmlHelper<ICollection<TModel>> htmlHelper, Action<ElementRenderer<ICollection<TModel>, TModel>> options)
        {
            // Same flow as the List overload; only the ICollection<TModel> model type selects it.
            var modelBindable = htmlHelper.GetBindableForModel();
            var renderer = new ElementRenderer<ICollection<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
            // Runs options once with no item in scope; the renderer it configured is then unused.
            options(renderer);

            return model =>
            {
                // Scope on the shared bindable, disposed when the lambda exits even if options
                // throws.
                using (modelBindable.WithCurrentItem(model))
                {
                    var renderer2 = new ElementRenderer<ICollection<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
                    options(renderer2);
                    return renderer2;
                }
            };
        }

        /// <summary>
        /// Convert a <see cref="HtmlHelper{ISet{TModel}}"/> to an <see cref="ElementRenderer{ISet{TModel}, TModel}"/>.
        /// </summary>
        public static Func<TModel, ElementRenderer<ISet<TModel>, TModel>> GetRenderer<TModel>(
            this HtmlHelper<ISet<TModel>> htmlHelper, Action<ElementRenderer<ISet<TModel>, TModel>> options)
        {
            // Same flow for an ISet<TModel> model: one bindable captured for every later item
            // call.
            var modelBindable = htmlHelper.GetBindableForModel();
            var renderer = new ElementRenderer<ISet<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
            // First options call runs before any item exists.
            options(renderer);

            return model =>
            {
                // Per-item scope; the returned renderer outlives it.
                using (modelBindable.WithCurrentItem(model))
                {
                    var renderer2 = new ElementRenderer<ISet<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
                    options(renderer2);
                    return renderer2;
                }
            };
        }

        /// <summary>
        /// Convert a <see cref="HtmlHelper{IList{TModel}}"/> to an <see cref="ElementRenderer{IList{TModel}, TModel}"/>.
        /// </summary>
        public static Func<TModel, ElementRenderer<IList<TModel>, TModel>> GetRenderer<TModel>(
            this HtmlHelper<IList<TModel>> htmlHelper, Action<ElementRenderer<IList<TModel>, TModel>> options)
        {
            // Same flow for an IList<TModel> model.
            var modelBindable = htmlHelper.GetBindableForModel();
            var renderer = new ElementRenderer<IList<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
            // Eager options call on the list-level renderer; result discarded.
            options(renderer);

            return model =>
            {
                using (modelBindable.WithCurrentItem(model))
                {
                    // Fresh renderer for this item, sharing the bindable's MappingStore with every
                    // other renderer made here.
                    var renderer2 = new ElementRenderer<IList<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
                    options(renderer2);
                    return renderer2;
                }
            };
        }

        /// <summary>
        /// Convert a <see cref="HtmlHelper{IReadOnlyCollection{TModel}}"/> to an <see cref="ElementRenderer{IReadOnlyCollection{TModel}, TModel}"/>.
        /// </summary>
        public static Func<TModel, ElementRenderer<IReadOnlyCollection<TModel>, TModel>> GetRenderer<TModel>(
            this HtmlHelper<IReadOnlyCollection<TModel>> htmlHelper, Action<ElementRenderer<IReadOnlyCollection<TModel>, TModel>> options)
        {
            // Same flow for an IReadOnlyCollection<TModel> model.
            var modelBindable = htmlHelper.GetBindableForModel();
            var renderer = new ElementRenderer<IReadOnlyCollection<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
            options(renderer);

            return model =>
            {
                // Current item set for the duration of options only.
                using (modelBindable.WithCurrentItem(model))
                {
                    var renderer2 = new ElementRenderer<IReadOnlyCollection<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
                    options(renderer2);
                    return renderer2;
                }
            };
        }

        /// <summary>
        /// Convert a <see cref="HtmlHelper{IReadOnlyList{TModel}}"/> to an <see cref="ElementRenderer{IReadOnlyList{TModel}, TModel}"/>.
        /// </summary>
        public static Func<TModel, ElementRenderer<IReadOnlyList<TModel>, TModel>> GetRenderer<TModel>(
            this HtmlHelper<IReadOnlyList<TModel>> htmlHelper, Action<ElementRenderer<IReadOnlyList<TModel>, TModel>> options)
        {
            // Same flow for an IReadOnlyList<TModel> model.
            var modelBindable = htmlHelper.GetBindableForModel();
            var renderer = new ElementRenderer<IReadOnlyList<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
            options(renderer);

            return model =>
            {
                // Each call opens and closes its own scope on the shared bindable.
                using (modelBindable.WithCurrentItem(model))
                {
                    var renderer2 = new ElementRenderer<IReadOnlyList<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
                    options(renderer2);
                    return renderer2;
                }
            };
        }

        /// <summary>
        /// Convert a <see cref="HtmlHelper{HashSet{TModel}}"/> to an <see cref="ElementRenderer{HashSet{TModel}, TModel}"/>.
        /// </summary>
        public static Func<TModel, ElementRenderer<HashSet<TModel>, TModel>> GetRenderer<TModel>(
            this HtmlHelper<HashSet<TModel>> htmlHelper, Action<ElementRenderer<HashSet<TModel>, TModel>> options)
        {
            // Same flow for a HashSet<TModel> model.
            var modelBindable = htmlHelper.GetBindableForModel();
            var renderer = new ElementRenderer<HashSet<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
            options(renderer);

            return model =>
            {
                // Per-item scope on the captured bindable, closed as the lambda returns.
                using (modelBindable.WithCurrentItem(model))
                {
                    var renderer2 = new ElementRenderer<HashSet<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
                    options(renderer2);
                    return renderer2;
                }
            };
        }


        #endregion

        #region implicit front

        /// <summary>
        /// Convert a <see cref="HtmlHelper{IEnumerable{TModel}}"/> to an <see cref="ElementRenderer{IEnumerable{TModel}, TModel}"/>.
        /// </summary>
        public static Func<TModel, TResult> GetFutureFor<TModel, TResult>(
            this HtmlHelper<IEnumerable<TModel>> htmlHelper, Func<Maybe<TModel>, ElementRenderer<IEnumerable<TModel>, TModel>, TResult> options)
        {
            // Unlike GetRenderer, the callback returns a TResult and is told whether an item is
            // present through a Maybe, so one callback serves both the pre-item run and the item
            // runs.
            var modelBindable = htmlHelper.GetBindableForModel();
            var renderer = new ElementRenderer<IEnumerable<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
            // First run with an empty Maybe and no item in scope; the TResult it returns is
            // discarded, so the callback must handle the empty case without failing. For three
            // items the callback runs four times and the caller sees three results.
            options(new Maybe<TModel>(), renderer);

            // The returned Func hands the caller the callback's TResult for each item instead of a
            // renderer.
            return model =>
            {
                // The scope is disposed after options returns, so the result is computed while the
                // item is current.
                using (modelBindable.WithCurrentItem(model))
                {
                    var renderer2 = new ElementRenderer<IEnumerable<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
                    // The item is passed both into the bindable's scope and wrapped in a Maybe, so
                    // the callback can read it directly as well as through the renderer.
                    return options(new Maybe<TModel>(model), renderer2);
                }
            };
        }


        /// <summary>
        /// Convert a <see cref="HtmlHelper{ICollection{TModel}}"/> to an <see cref="ElementRenderer{ICollection{TModel}, TModel}"/>.
        /// </summary>
        public static Func<TModel, TResult> GetFutureFor<TModel, TResult>(
            this HtmlHelper<ICollection<TModel>> htmlHelper, Func<Maybe<TModel>, ElementRenderer<ICollection<TModel>, TModel>, TResult> options)
        {
            // Same flow as the IEnumerable overload for an ICollection<TModel> model.
            var modelBindable = htmlHelper.GetBindableForModel();
            var renderer = new ElementRenderer<ICollection<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
            // Eager run with an empty Maybe; its result is dropped.
            options(new Maybe<TModel>(), renderer);

            return model =>
            {
                // Item scope lasts only while options computes the result.
                using (modelBindable.WithCurrentItem(model))
                {
                    var renderer2 = new ElementRenderer<ICollection<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
                    // Callback result is returned as the Func's value for this item.
                    return options(new Maybe<TModel>(model), renderer2);
                }
            };
        }

        /// <summary>
        /// Convert a <see cref="HtmlHelper{ISet{TModel}}"/> to an <see cref="ElementRenderer{ISet{TModel}, TModel}"/>.
        /// </summary>
        public static Func<TModel, TResult> GetFutureFor<TModel, TResult>(
            this HtmlHelper<ISet<TModel>> htmlHelper, Func<Maybe<TModel>, ElementRenderer<ISet<TModel>, TModel>, TResult> options)
        {
            // Same flow for an ISet<TModel> model.
            var modelBindable = htmlHelper.GetBindableForModel();
            var renderer = new ElementRenderer<ISet<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
            // Empty Maybe on the first run marks that no item is current.
            options(new Maybe<TModel>(), renderer);

            return model =>
            {
                using (modelBindable.WithCurrentItem(model))
                {
                    var renderer2 = new ElementRenderer<ISet<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
                    // Maybe holds the item here, unlike the first call.
                    return options(new Maybe<TModel>(model), renderer2);
                }
            };
        }

        /// <summary>
        /// Convert a <see cref="HtmlHelper{IList{TModel}}"/> to an <see cref="ElementRenderer{IList{TModel}, TModel}"/>.
        /// </summary>
        public static Func<TModel, TResult> GetFutureFor<TModel, TResult>(
            this HtmlHelper<IList<TModel>> htmlHelper, Func<Maybe<TModel>, ElementRenderer<IList<TModel>, TModel>, TResult> options)
        {
            // Same flow for an IList<TModel> model.
            var modelBindable = htmlHelper.GetBindableForModel();
            var renderer = new ElementRenderer<IList<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
            // First call runs at once with an empty Maybe; nothing it returns is kept.
            options(new Maybe<TModel>(), renderer);

            return model =>
            {
                // Scope opened on the shared bindable for this item only.
                using (modelBindable.WithCurrentItem(model))
                {
                    var renderer2 = new ElementRenderer<IList<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
                    return options(new Maybe<TModel>(model), renderer2);
                }
            };
        }

        /// <summary>
        /// Convert a <see cref="HtmlHelper{IReadOnlyCollection{TModel}}"/> to an <see cref="ElementRenderer{IReadOnlyCollection{TModel}, TModel}"/>.
        /// </summary>
        public static Func<TModel, TResult> GetFutureFor<TModel, TResult>(
            this HtmlHelper<IReadOnlyCollection<TModel>> htmlHelper, Func<Maybe<TModel>, ElementRenderer<IReadOnlyCollection<TModel>, TModel>, TResult> options)
        {
            // Same flow for an IReadOnlyCollection<TModel> model.
            var modelBindable = htmlHelper.GetBindableForModel();
            var renderer = new ElementRenderer<IReadOnlyCollection<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
            // Eager empty-Maybe run before any item exists.
            options(new Maybe<TModel>(), renderer);

            return model =>
            {
                using (modelBindable.WithCurrentItem(model))
                {
                    var renderer2 = new ElementRenderer<IReadOnlyCollection<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
                    // Returns the callback's value computed with the item set.
                    return options(new Maybe<TModel>(model), renderer2);
                }
            };
        }

        /// <summary>
        /// Convert a <see cref="HtmlHelper{IReadOnlyList{TModel}}"/> to an <see cref="ElementRenderer{IReadOnlyList{TModel}, TModel}"/>.
        /// </summary>
        public static Func<TModel, TResult> GetFutureFor<TModel, TResult>(
            this HtmlHelper<IReadOnlyList<TModel>> htmlHelper, Func<Maybe<TModel>, ElementRenderer<IReadOnlyList<TModel>, TModel>, TResult> options)
        {
            // Same flow for an IReadOnlyList<TModel> model.
            var modelBindable = htmlHelper.GetBindableForModel();
            var renderer = new ElementRenderer<IReadOnlyList<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
            // The callback sees an empty Maybe here and a filled one on each later call.
            options(new Maybe<TModel>(), renderer);

            return model =>
            {
                using (modelBindable.WithCurrentItem(model))
                {
                    var renderer2 = new ElementRenderer<IReadOnlyList<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
                    // Fresh renderer and filled Maybe for each item.
                    return options(new Maybe<TModel>(model), renderer2);
                }
            };
        }

        /// <summary>
        /// Convert a <see cref="HtmlHelper{HashSet{TModel}}"/> to an <see cref="ElementRenderer{HashSet{TModel}, TModel}"/>.
        /// </summary>
        public static Func<TModel, TResult> GetFutureFor<TModel, TResult>(
            this HtmlHelper<HashSet<TModel>> htmlHelper, Func<Maybe<TModel>, ElementRenderer<HashSet<TModel>, TModel>, TResult> options)
        {
            // Same flow for a HashSet<TModel> model.
            var modelBindable = htmlHelper.GetBindableForModel();
            var renderer = new ElementRenderer<HashSet<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
            // First run with no item; return value dropped.
            options(new Maybe<TModel>(), renderer);

            return model =>
            {
                using (modelBindable.WithCurrentItem(model))
                {
                    var renderer2 = new ElementRenderer<HashSet<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
                    // Result for this item, computed inside its scope.
                    return options(new Maybe<TModel>(model), renderer2);
                }
            };
        }

        /// <summary>
        /// Convert a <see cref="HtmlHelper{List{TModel}}"/> to an <see cref="ElementRenderer{List{TModel}, TModel}"/>.
        /// </summary>
        public static Func<TModel, TResult> GetFutureFor<TModel, TResult>(
            this HtmlHelper<List<TModel>> htmlHelper, Func<Maybe<TModel>, ElementRenderer<List<TModel>, TModel>, TResult> options)
        {
            // Same flow for a List<TModel> model; invariance means it never serves IEnumerable- or
            // IList-typed views.
            var modelBindable = htmlHelper.GetBindableForModel();
            var renderer = new ElementRenderer<List<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
            // Eager empty-Maybe run before the Func is returned.
            options(new Maybe<TModel>(), renderer);

            return model =>
            {
                // Per-item scope on the captured bindable, disposed when the lambda returns.
                using (modelBindable.WithCurrentItem(model))
                {
                    var renderer2 = new ElementRenderer<List<TModel>, TModel>(htmlHelper, modelBindable.MappingStore, modelBindable);
                    // The callback's TResult is the Func's result for this item; renderer2 is not
                    // returned.
                    return options(new Maybe<TModel>(model), renderer2);
                }
            };
        }


        #endregion
    }
}
