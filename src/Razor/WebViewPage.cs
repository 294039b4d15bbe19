/*
 * Prepares the model and view data of a Razor page before rendering so that they match the page's
 * declared TModel. A DynamicJsonObject model is converted with ConvertJsonToObject. A
 * BindableObject<>/BindableList<> model is cast to a plain TModel. When the page expects a
 * bindable type and the model is not one, the "model" entry of the per-request dictionary in
 * HttpContext.Items["_bindablePathDictionary"] is wrapped by a BindableConverter method, which is
 * found by reflection and cached per generic argument. Any rebuilt dictionary keeps the old
 * ModelState and entries. ViewBag is replaced by a dynamic wrapper that reads ViewData and
 * substitutes entries from the same per-request dictionary.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Web;
using System.Web.Mvc;
using System.Web.WebPages;
using Forms.Mvc.Validations;
using Forms.FormBinders;
using System.Dynamic;
using System.Diagnostics;
using Newtonsoft.Json;
using System.Web.Mvc.Html;

namespace Forms.Mvc.Razor
{
    /// <summary>
    /// Dynamic ViewBag over ViewData. Member reads fall back to the "#" entry, and writes go
    /// straight to ViewData.
    /// </summary>
    public class DynamicJsonViewDataDictionary : DynamicObject
    {
        /// <summary>
        /// Invoked on every access, so the wrapper always sees the page's current ViewData, even
        /// one replaced after the wrapper was built.
        /// </summary>
        private readonly Func<ViewDataDictionary> _viewDataThunk;
        /// <summary>
        /// Only read when a bindable value must be substituted in _tryParseObject.
        /// </summary>
        private readonly IDictionary<string, IBindable> _context;

        public DynamicJsonViewDataDictionary(Func<ViewDataDictionary> viewDataThunk, IDictionary<string, IBindable> context)
        {
            _viewDataThunk = viewDataThunk;
            _context = context;
        }

        private ViewDataDictionary ViewData
        {
            get
            {
                ViewDataDictionary viewData = _viewDataThunk();
                Debug.Assert(viewData != null);
                return viewData;
            }
        }

        /// <summary>
        /// Tries the named entry first and, if it is null, ViewData["#"]. For example,
        /// ViewBag.Title with no "Title" entry yields whatever "#" holds, processed the same way.
        /// Returning true in all cases makes an unknown member evaluate to null instead of raising
        /// a binder error.
        /// </summary>
        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            result = ViewData[binder.Name];
            if (result != null){
                result = _tryParseObject(binder, result);
            }else{
                result = ViewData["#"];
                if(result != null){
                    result = _tryParseObject(binder,result);
                }
            }
            return true;
        }

        /// <summary>
        /// A DynamicJsonObject passes through unchanged. Otherwise a value is replaced by
        /// _context[binder.Name] only when the requested ReturnType is bindable and the stored
        /// value is not. The lookup uses the member name even when the value came from the "#"
        /// fallback.
        /// </summary>
        private object _tryParseObject(GetMemberBinder binder, object tempResult)
        {
            if(tempResult.GetType() != typeof(DynamicJsonObject))
            {
                var actualType = tempResult.GetType();
                bool bindableResult = isBindable(actualType);

                var wantedType = binder.ReturnType;

                if(isBindable(wantedType) && !bindableResult){
                    if(_context.ContainsKey(binder.Name))
                    { 
                        return _context[binder.Name];
                    }
                    else
                    {
                         throw new Exception("There is no coresponding key for the given bindable name in the binding dictionary");
                    }
                }
            }
            else
            {
                return tempResult;
            }

            return tempResult;
        }

        /// <summary>
        /// Matches only generic types whose definition is exactly BindableObject&lt;&gt; or
        /// BindableList&lt;&gt;. A non-generic subclass of either returns false.
        /// </summary>
        private static bool isBindable(Type actualType)
        {
           return actualType.IsGenericType &&
               (actualType.GetGenericTypeDefinition() == typeof(BindableObject<>) ||
               actualType.GetGenericTypeDefinition() == typeof(BindableList<>));
        }

        /// <summary>
        /// Overwrites any existing entry under the same name.
        /// </summary>
        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            ViewData[binder.Name] = value;
            return true;
        }
    }

    /// <summary>
    /// Its methods are located by name via reflection from WebViewPage, so renaming them makes
    /// GetMethod return null there.
    /// </summary>
    static class BindableConverter
    {
        /// <summary>
        /// Makes the list the model of a new typed dictionary, merges the old ModelState into it,
        /// then copies every entry into the new dictionary, which starts with none.
        /// </summary>
        private static ViewDataDictionary CreateBindableList<T>(BindableList<T> values, ViewDataDictionary oldDictionary)
        {
            var newListViewData = new ViewDataDictionary<BindableList<T>>(values);
            newListViewData.ModelState.Merge(oldDictionary.ModelState);
            foreach (KeyValuePair<string, object> keyValuePair in oldDictionary)
            {
                newListViewData.Add(keyValuePair.Key, keyValuePair.Value);
            }
            return newListViewData;
        }
        private static ViewDataDictionary CreateBindableObject<T>(BindableObject<T> value, ViewDataDictionary oldDictionary)
        {
            var newObjectViewData = new ViewDataDictionary<BindableObject<T>>(value);
            newObjectViewData.ModelState.Merge(oldDictionary.ModelState);
            foreach (KeyValuePair<string, object> keyValuePair in oldDictionary)
            {
                newObjectViewData.Add(keyValuePair.Key, keyValuePair.Value);
            }
            return newObjectViewData;
        }
    }

    /// <summary>
    /// Static fields here exist separately for each closed page type, so each TModel has its own
    /// method caches.
    /// </summary>
    public abstract class WebViewPage<TModel> : System.Web.Mvc.WebViewPage<TModel>
    {  
        /// <summary>
        /// Keyed by the bindable's generic argument T, so GetMethod and MakeGenericMethod run about
        /// once per T. GetOrAdd may run the factory twice under contention, but both results are
        /// equivalent.
        /// </summary>
        private static ConcurrentDictionary<Type, MethodInfo> _cachedMethodsForBindableLists = new ConcurrentDictionary<Type, MethodInfo>();
        private static ConcurrentDictionary<Type, MethodInfo> _cachedMethodsForBindableObjects = new ConcurrentDictionary<Type, MethodInfo>();

        /// <summary>
        /// Created on the first ViewBag access and reused afterwards.
        /// </summary>
        private DynamicJsonViewDataDictionary _dynamicViewData;

        /// <summary>
        /// A method that works out if the type given is bindable or not, returning true if it is
        /// </summary>
        static bool isBindable(Type actualType)
        {
            return actualType.IsGenericType &&
              (actualType.GetGenericTypeDefinition() == typeof(BindableObject<>) ||
              actualType.GetGenericTypeDefinition() == typeof(BindableList<>));
        }

        // This method was added as a helper for certain Markup methods that have incompatable extension methods.
        public void _<K>(Func<TModel, K> func) where K : IHtmlString
        {
            // Evaluates func against the current Model and writes its HTML string directly to the
            // view writer.
            this.ViewContext.Writer.Write(func(Model).ToHtmlString());
        }

        /// <summary>
        /// Re-read from Items on each access. It is null when the request has no entry or the entry
        /// is not an IDictionary&lt;string, IBindable&gt;.
        /// </summary>
        private IDictionary<string, IBindable> bindableContext
        {
            get { return Context.Items["_bindablePathDictionary"] as IDictionary<string, IBindable>; }
        }

        /// <summary>
        /// Picks one of four cases: a JSON model is converted, a bindable model is unwrapped for a
        /// plain page, a non-bindable or null model is replaced from the binding dictionary for a
        /// bindable page, or the data passes unchanged.
        /// </summary>
        protected override void SetViewData(ViewDataDictionary viewData)
        {
            if (viewData.Model != null)
            {
                // attempt to convert dynamic json objects to the given model
                if (viewData.Model is DynamicJsonObject)
                {
                    var djo = viewData.Model as DynamicJsonObject;
                    object model = null;
                    // ConvertJsonToObject fills model through ref; a false result aborts rendering
                    // with an exception.
                    if (!djo.ConvertJsonToObject(typeof(TModel), ref model))
                        throw new Exception("Couldn't convert json to model");

                    viewData.Model = model;
                }
                else
                {
                    var modelType = viewData.Model.GetType();
                    var curModelType = typeof(TModel);

                    var curIsBindable = isBindable(curModelType);
                    var modelIsBindable = isBindable(modelType);

                    // If the backing the model originally implements bindable
                    if (modelIsBindable)
                    {   
                        // if it's just a normal model, cast it over
                        if(!curIsBindable){
                            // The cast through dynamic lets any user-defined conversion on the
                            // bindable type apply at runtime. Without one, the runtime binder
                            // throws.
                            TModel finalResult = (TModel)(dynamic)viewData.Model;
                            // A fresh dictionary typed for TModel holds the converted model, and
                            // populateNewViewData copies state and entries into it.
                            ViewDataDictionary<TModel> newViewData = new ViewDataDictionary<TModel>(finalResult);
                            viewData = populateNewViewData(viewData, newViewData);
                        }

                        // otherwise do nothing
                    }
                    else
                    {
                        // if wants to be bindable and it doesn't have a matching key, error
                        if (curIsBindable)
                        {
                            if (bindableContext == null)
                                throw new Exception("There is no entry for the bindable dictionary");

                            if(bindableContext.ContainsKey("model")){
                                var objValue = bindableContext["model"];
                                // Example: TModel = BindableList<Person> gives Person, so
                                // CreateBindableList<Person> runs on the "model" entry. That entry
                                // must be a BindableList<Person>, or Invoke throws.
                                var genericArg = curModelType.GetGenericArguments()[0];
                                if(curModelType.GetGenericTypeDefinition() == typeof(BindableObject<>))
                                {
                                    var cachedMethod = _cachedMethodsForBindableObjects.GetOrAdd(genericArg, f => typeof(BindableConverter).GetMethod ("CreateBindableObject", BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod (f));
                                    viewData = (ViewDataDictionary) cachedMethod.Invoke (null, new object[] { objValue, viewData }); 
                                    
                                }else{
                                    var cachedMethod = _cachedMethodsForBindableLists.GetOrAdd(genericArg, f => typeof(BindableConverter).GetMethod ("CreateBindableList", BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod (f));
                                    viewData = (ViewDataDictionary) cachedMethod.Invoke (null, new object[] { objValue, viewData }); 
                                    
                                }
                            }
                            else{

                                // Reached when the binding dictionary exists but has no "model"
                                // key.
                                throw new Exception("There is coresponding key for the given model in the binding dictionary");
                            }   
                        }
                        // otherwise do nothing (going to error later down the pipeline)
                    }   
                }
            }
            else
            {
                // there will not be a backing object of any type so if we're expecting a bindable object
                // now it must come from the bindable context
                var modelType = typeof(TModel);
                // With no model there is nothing to convert, so only a bindable page is served,
                // using the same "model" lookup as the branch above.
                var curIsBindable = isBindable(modelType);

                if(curIsBindable){
                    if (bindableContext == null)
                    throw new Exception("There is no entry for the bindable dictionary");

                    if(bindableContext.ContainsKey("model")){
                        var objValue = bindableContext["model"];
                        var genericArg = modelType.GetGenericArguments()[0];
                        if(modelType.GetGenericTypeDefinition() == typeof(BindableObject<>))
                        {
                            var cachedMethod = _cachedMethodsForBindableObjects.GetOrAdd(genericArg, f => typeof(BindableConverter).GetMethod ("CreateBindableObject", BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod (f));
                            viewData = (ViewDataDictionary) cachedMethod.Invoke (null, new object[] { objValue, viewData }); 
                            
                        }else{
                            var cachedMethod = _cachedMethodsForBindableLists.GetOrAdd(genericArg, f => typeof(BindableConverter).GetMethod ("CreateBindableList", BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod (f));
                            viewData = (ViewDataDictionary) cachedMethod.Invoke (null, new object[] { objValue, viewData }); 
                            
                        }
                    }
                    else{

                        throw new Exception("There is coresponding key for the given model in the binding dictionary");
                    }   
                } 
                // otherwise, do nothing (will error later down the pipeline)
            }

            // fix the view
            base.SetViewData(viewData);
        }

        /// <summary>
        /// Merges ModelState first, then adds each entry of the old dictionary to the new one.
        /// </summary>
        private static ViewDataDictionary populateNewViewData(ViewDataDictionary viewData, ViewDataDictionary newViewData) {
            newViewData.ModelState.Merge(viewData.ModelState);
            foreach (KeyValuePair<string, object> keyValuePair in viewData)
            {
                newViewData.Add(keyValuePair.Key, keyValuePair.Value);
            }
            return newViewData;
        }

        /// <summary>
        /// Hides the base ViewBag with new, so code holding a System.Web.Mvc.WebViewPage reference
        /// still gets the framework's own ViewBag.
        /// </summary>
        public new dynamic ViewBag
        {
            get 
            {
                if (_dynamicViewData == null){
                    // The thunk reads base.ViewData on every call and so follows later
                    // replacements. bindableContext, by contrast, is captured once at this first
                    // access.
                    _dynamicViewData = new DynamicJsonViewDataDictionary(() => base.ViewData, bindableContext);
                }

                return _dynamicViewData;
            }
        }
    }

    /// <summary>
    /// TModel is object here, so isBindable is false for it. No bindable substitution happens, and
    /// a bindable model is cast through dynamic to object.
    /// </summary>
    public abstract class WebViewPage : WebViewPage<dynamic> { }
}
