/*
 * Binds action parameters from JSON posted by bindable form elements and registers each result as
 * a bindable in the request's BindingContext. The attribute chooses the binder key: "model" for
 * IsModel, "#" for IsWholeModel, otherwise Key. On a normal request JsonModelBinder finds the
 * "_view.{key}" field and its ".fullpath" and ".visible" fields by case-insensitive name,
 * deserializes the value, wraps plain results in BindableObject or BindableList and adds the
 * bindable under "model" or its sub path. On a child action it returns the value the renderer
 * helpers passed in route values. Generic helpers are reached by reflection, with MethodInfo
 * cached per type.
 */
using Forms.Conversions;
using Forms.FormBinders;
using Forms.Json;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Web.Mvc;

namespace Forms.Mvc.ModelBinders
{
    public class FormJsonAttribute : CustomModelBinderAttribute
    {
        /// <summary>
        /// Lower-cased by the binder, so it matches form fields in any case.
        /// </summary>
        public string Key { get; set; }
        public bool IsModel { get; set; }
        /// <summary>
        /// Binds under the key "#", read from the form field "_view.#". IsModel wins when both
        /// flags are set.
        /// </summary>
        public bool IsWholeModel { get; set; }

        public override IModelBinder GetBinder()
        {
            if (IsModel)
                return new JsonModelBinder("model");
            else if (IsWholeModel)
                return new JsonModelBinder("#");
            else
                return new JsonModelBinder(Key);
        }

        /// <summary>
        /// Holds per-call state in fields that BindModel sets first; every key property and
        /// conversion reads them, so none can run before setupBindingContext.
        /// </summary>
        public class JsonModelBinder : IModelBinder
        {
            public JsonModelBinder(string key = null)
            {
                if (key != null)
                    this.key = key.ToLower();
            }

            /// <summary>
            /// Example: Key "Customer" becomes "customer"; a child action looks up the route value
            /// "customer", a post looks up the form field "_view.customer". Without a key the
            /// lower-cased parameter name is used.
            /// </summary>
            private string expectedKeyForValue
            {
                get
                {
                    if (controllerContext.IsChildAction)
                    {
                        if (key != null)
                            return key;
                        else return bindingContext.ModelName.ToLower();
                    }
                    else
                    {
                        if (key != null)
                            return string.Format("_view.{0}", key);
                        else
                            return string.Format("_view.{0}", bindingContext.ModelName.ToLower());
                    }
                }
            }

            /// <summary>
            /// Names the field holding the JSON-encoded full path of the posted value, e.g.
            /// "_view.customer.fullpath".
            /// </summary>
            private string expectedKeyForPropertyPath
            {
                get
                {
                    if (key != null)
                        return string.Format("_view.{0}.fullpath", key);
                    else
                        return string.Format("_view.{0}.fullpath", bindingContext.ModelName.ToLower());
                }
            }

            /// <summary>
            /// Names the field holding "true" or "false" for the element's visibility, e.g.
            /// "_view.customer.visible".
            /// </summary>
            private string expectedKeyForVisibility
            {
                get
                {
                    if (key != null)
                        return string.Format("_view.{0}.visible", key);
                    else
                        return string.Format("_view.{0}.visible", bindingContext.ModelName.ToLower());
                }
            }

            private bool isVisible { get; set; }

            public object BindModel(ControllerContext controllerContext, ModelBindingContext bindingContext)
            {
                setupBindingContext(controllerContext, bindingContext);
                if (!controllerContext.IsChildAction)
                {
                    // Form keys are compared in lower case against the expected names; a missing
                    // field yields a null key.
                    string fullPathKey = controllerContext.RequestContext.HttpContext.Request.Form.AllKeys.Where(q => q.ToLower() == expectedKeyForPropertyPath).FirstOrDefault();
                    string valueKey = controllerContext.RequestContext.HttpContext.Request.Form.AllKeys.Where(q => q.ToLower() == expectedKeyForValue).FirstOrDefault();
                    string visibilityKey = controllerContext.RequestContext.HttpContext.Request.Form.AllKeys.Where(q => q.ToLower() == expectedKeyForVisibility).FirstOrDefault();
                    // The full path is posted as a JSON string, so it is deserialized rather than
                    // read raw.
                    _fullPath = JsonConvert.DeserializeObject<string>(controllerContext.RequestContext.HttpContext.Request.Form[fullPathKey]);
                    _rawValue = controllerContext.RequestContext.HttpContext.Request.Form[valueKey];
                    // bool.Parse accepts only "true" or "false" in any case and throws on anything
                    // else, including a missing field.
                    isVisible = bool.Parse(controllerContext.RequestContext.HttpContext.Request.Form[visibilityKey]);
                    // The value this parameter takes is no longer unused.
                    getUnusedBin().Remove(_fullPath);
                    object result = null;
                    // The success flag is dropped: a failed conversion binds the parameter to
                    // null.
                    ConvertJsonToObject(bindingContext.ModelType, out result);
                    return result;
                }
                else
                {
                    return getValueFromChildRouteValues();
                }
            }

            /// <summary>
            /// Child actions receive bindables through route values set by the renderer's Action
            /// helper.
            /// </summary>
            private object getValueFromChildRouteValues()
            {
                string valueKey = controllerContext.RouteData.Values.Keys.Where(q => q.ToLower() == expectedKeyForValue).FirstOrDefault();
                // Returns null when no route value has the key; BindableList, collection-interface
                // and BindableObject parameters get the route value as is, any other parameter
                // gets the unwrapped value of a bindable.
                if (valueKey == null)
                    return null;
                else if (IsSameAsGenericTypes(bindingContext.ModelType, typeof(BindableList<>), typeof(IEnumerable<>), typeof(ICollection<>), typeof(ISet<>), typeof(IList<>), typeof(IReadOnlyCollection<>), typeof(IReadOnlyList<>)))
                {
                    return controllerContext.RouteData.Values[valueKey];
                }
                else if (IsSameAsGenericType(typeof(BindableObject<>), bindingContext.ModelType))
                {
                    return controllerContext.RouteData.Values[valueKey];
                }
                else
                {
                    var value = controllerContext.RouteData.Values[valueKey];
                    if (value is IBindable)
                        return (value as IBindable).Unwrapped;
                    else
                        return value;
                }
            }

            /// <summary>
            /// Wraps the value in BindableObject&lt;T&gt; through the cached generic
            /// CreateBindableObject; when ConvertJsonToObject has already parsed the value, that
            /// result is reused instead of deserializing again.
            /// </summary>
            private object convertToBindableObject(Type modelType)
            {
                // A BindableObject<T> parameter is built over its T, like the list twin below.
                var concreteType = IsSameAsGenericType(typeof(BindableObject<>), modelType) ? modelType.GetGenericArguments()[0] : modelType;
                var method = _cachedMethodsForBindableObjects.GetOrAdd(concreteType, (type) =>
                {
                    return typeof(JsonModelBinder).GetMethod("CreateBindableObject", BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(type);
                });
                var values = _parsedValues != null ? _parsedValues : convertToObject(concreteType);
                return method.Invoke(null, new object[] { values, _fullPath, _subPath, isVisible });
            }

            private object convertToObject(Type argumentType)
            {
                var method = _cachedMethodsForRawValues.GetOrAdd(argumentType, (type) =>
                {
                    return typeof(JsonModelBinder).GetMethod("ConvertRawValues", BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(type);
                });
                return method.Invoke(null, new object[] { _rawValue });
            }

            /// <summary>
            /// Example: for BindableList&lt;Order&gt;, List&lt;Order&gt; or
            /// IEnumerable&lt;Order&gt; the element type is Order, and the values become a
            /// List&lt;Order&gt; unless already parsed; a HashSet&lt;Order&gt; parsed earlier is
            /// passed as is.
            /// </summary>
            private object convertToBindableList(Type modelType)
            {
                var concreteType = modelType.GetGenericArguments()[0];
                var method = _cachedMethodsForBindableLists.GetOrAdd(concreteType, (type) =>
                {
                    return typeof(JsonModelBinder).GetMethod("CreateBindableList", BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(type);
                });
                var values = _parsedValues != null ? _parsedValues : convertToList(concreteType);
                return method.Invoke(null, new object[] { values, _fullPath, _subPath, isVisible });
            }

            private object convertToList(Type argumentType)
            {
                var method = _cachedMethodsForRawLists.GetOrAdd(argumentType, (type) =>
                {
                    return typeof(JsonModelBinder).GetMethod("ConvertRawValuesToList", BindingFlags.NonPublic | BindingFlags.Static).MakeGenericMethod(type);
                });
                return method.Invoke(null, new object[] { _rawValue });
            }

            /// <summary>
            /// Target of the reflective call in convertToBindableList; its name is looked up as a
            /// string, so renaming it breaks binding.
            /// </summary>
            private static BindableList<T> CreateBindableList<T>(IEnumerable<T> values, string fullPath, string subPath, bool isVisible)
            {
                return
                    new BindableList<T>(values, fullPath, null, subPath, isVisible);
            }

            private static BindableObject<T> CreateBindableObject<T>(T value, string fullPath, string subPath, bool isVisible)
            {
                return
                    new BindableObject<T>(value, fullPath, null, subPath, isVisible);
            }

            /// <summary>
            /// Builds new settings on every call: null JSON values and unknown members are ignored,
            /// dates go through CustomUniversalDateTimeConverter with the listed patterns and
            /// standard specifiers, and NotNullableConverter is registered for seven value types.
            /// </summary>
            internal static JsonSerializerSettings getSettings()
            {
                CustomUniversalDateTimeConverter datetimeConverter = new CustomUniversalDateTimeConverter()
                {
                    Formats = new List<string>() {
                        "dd/MM/yyyy",
                        "M/d/yyyy",
                        "dd.MM.yyyy",
                        "yyyy-MM-dd HH:mm:ss",
                        "ddd dd MMM yyyy h:mm tt zzz",
                        "MMM ddd d HH:mm yyyy",
                        "M d H:mm yy",

                        "d",
                        "D",
                        "f",
                        "F",
                        "g",
                        "G",
                        "m",
                        "o",
                        "R",
                        "s",
                        "t",
                        "T",
                        "u",
                        "U",
                        "y",
                        "h:mm:ss.ff t",
                        "d MMM yyyy",
                        "HH:mm:ss.f",
                        "dd MMM HH:mm:ss",
                        "HH:mm:ss.ffffzzz"
                    }
                };
                var settings = new JsonSerializerSettings()
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    MissingMemberHandling = MissingMemberHandling.Ignore
                };

                settings.Converters.Add(datetimeConverter);
                settings.Converters.Add(new NotNullableConverter<long>());
                settings.Converters.Add(new NotNullableConverter<double>());
                settings.Converters.Add(new NotNullableConverter<bool>());
                settings.Converters.Add(new NotNullableConverter<DateTime>());
                settings.Converters.Add(new NotNullableConverter<int>());
                settings.Converters.Add(new NotNullableConverter<decimal>());
                settings.Converters.Add(new NotNullableConverter<float>());
                return settings;
            }

            /// <summary>
            /// Reached through convertToObject when a BindableObject parameter has no parsed value
            /// yet.
            /// </summary>
            private static T ConvertRawValues<T>(string rawValue)
            {
                var settings = getSettings();

                return JsonConvert
                    .DeserializeObject<T>(rawValue, settings);
            }

            private static List<T> ConvertRawValuesToList<T>(string rawValue)
            {
                var settings = getSettings();

                return JsonConvert
                    .DeserializeObject<List<T>>(rawValue, settings);
            }

            /// <summary>
            /// Static caches shared by every binder and thread, keyed by the generic argument;
            /// after the first lookup for a type, GetOrAdd returns the stored MethodInfo.
            /// </summary>
            private static ConcurrentDictionary<Type, MethodInfo> _cachedMethodsForBindableLists = new ConcurrentDictionary<Type, MethodInfo>();
            private static ConcurrentDictionary<Type, MethodInfo> _cachedMethodsForBindableObjects = new ConcurrentDictionary<Type, MethodInfo>();
            private static ConcurrentDictionary<Type, MethodInfo> _cachedMethodsForRawValues = new ConcurrentDictionary<Type, MethodInfo>();
            private static ConcurrentDictionary<Type, MethodInfo> _cachedMethodsForRawLists = new ConcurrentDictionary<Type, MethodInfo>();
            /// <summary>
            /// Example: key "customer" gives "customer"; key "model" with full path
            /// "order.customer" gives "customer", and a path without a dot is taken whole because
            /// LastIndexOf returns -1; without a key the parameter name is used unchanged.
            /// </summary>
            private string _subPath { get { if (key != null) { if (key != "model") return key; else { var lastIndexOfDot = _fullPath.LastIndexOf(".") + 1; var result = _fullPath.Substring(lastIndexOfDot); return result; } } else return bindingContext.ModelName; } }
            private string key;
            private ModelBindingContext bindingContext;
            private string _fullPath;
            private string _rawValue;
            private BindingContext _context;
            private ControllerContext controllerContext;
            /// <summary>
            /// Set by ConvertJsonToObject to the deserialized value so the wrapping calls after it
            /// reuse it.
            /// </summary>
            private object _parsedValues;

            /// <summary>
            /// Creates the request's BindingContext on the first bind and reuses it later, so all
            /// parameters and the renderer helpers share one context.
            /// </summary>
            private void setupBindingContext(ControllerContext controllerContext, ModelBindingContext bindingContext)
            {
                this.bindingContext = bindingContext;
                this.controllerContext = controllerContext;

                if (!controllerContext.RequestContext.HttpContext.Items.Contains("_bindablePathDictionary"))
                {
                    _context = new BindingContext();
                    controllerContext.RequestContext.HttpContext.Items.Add("_bindablePathDictionary", _context);
                }
                else
                {
                    _context = (BindingContext)controllerContext.RequestContext.HttpContext.Items["_bindablePathDictionary"];

                }
            }

            /// <summary>
            /// Every "_view.{key}" value posted with the request, keyed by its posted full path.
            /// The first binder of a request fills it from the form; each binder then takes out the
            /// value it binds, so views find the rest through GetBindableFor.
            /// </summary>
            private IDictionary<string, DynamicJsonObject> getUnusedBin()
            {
                var items = controllerContext.RequestContext.HttpContext.Items;
                if (!items.Contains("_unusedBindabBin"))
                {
                    var form = controllerContext.RequestContext.HttpContext.Request.Form;
                    var unusedBin = new Dictionary<string, DynamicJsonObject>(StringComparer.OrdinalIgnoreCase);
                    // Only value fields qualify: "_view." names that do not end in ".fullpath" or
                    // ".visible".
                    foreach (var valueKey in form.AllKeys.Where(q => q != null && q.StartsWith("_view.", StringComparison.OrdinalIgnoreCase)
                        && !q.EndsWith(".fullpath", StringComparison.OrdinalIgnoreCase) && !q.EndsWith(".visible", StringComparison.OrdinalIgnoreCase)))
                    {
                        // Each value field needs its ".fullpath" and ".visible" companions;
                        // example: "_view.customer" is stored under its posted full path with sub
                        // path "customer". A repeated full path keeps the last field.
                        var fullPath = JsonConvert.DeserializeObject<string>(form[valueKey + ".fullpath"]);
                        unusedBin[fullPath] = new DynamicJsonObject(form[valueKey], fullPath, valueKey.Substring("_view.".Length), bool.Parse(form[valueKey + ".visible"]));
                    }
                    items.Add("_unusedBindabBin", unusedBin);
                }
                return (IDictionary<string, DynamicJsonObject>)items["_unusedBindabBin"];
            }

            /// <summary>
            /// Returns the first type argument of the first implemented interface built from the
            /// given generic definition, or null if none is.
            /// </summary>
            private static Type GetInterfaceGenericParameterTypeIf(Type actual, Type expected)
            {
                foreach (var iType in actual.GetInterfaces())
                {

                    if (iType.IsGenericType && iType.GetGenericTypeDefinition() == expected)
                    {
                        return iType.GetGenericArguments()[0];
                    }
                }

                return null;
            }

            /// <summary>
            /// Walks the class and its base classes but not interfaces: a class derived from
            /// BindableObject&lt;Order&gt; matches BindableObject&lt;&gt;, and
            /// IEnumerable&lt;Order&gt; matches IEnumerable&lt;&gt; only because it is that type,
            /// while List&lt;Order&gt; does not.
            /// </summary>
            private static bool IsSameAsGenericType(Type expected, Type actual)
            {
                for (var currentType = actual; currentType != null; currentType = currentType.BaseType)
                {
                    if (currentType.IsGenericType
                        && currentType.GetGenericTypeDefinition() == expected)
                    {
                        return true;
                    }
                }
                return false;
            }

            private static bool IsSameAsGenericTypes(Type actual, params Type[] expected)
            {
                foreach (var exp in expected)
                {
                    if (IsSameAsGenericType(exp, actual))
                        return true;
                }
                return false;
            }


            /// <summary>
            /// True when the binder key is "model" or the parameter is named exactly "model"; the
            /// name test is case-sensitive.
            /// </summary>
            private bool IsModel
            {
                get
                {
                    if (key != null && key == "model")
                        return true;
                    else if (bindingContext.ModelName == "model")
                        return true;

                    return false;
                }
            }

            /// <summary>
            /// Chooses the conversion by type: bindable lists and collection interfaces become
            /// BindableList, BindableObject stays as built, anything else is deserialized directly.
            /// The result is then registered in the BindingContext, wrapped first if it is not
            /// bindable. Any exception yields false and a null result.
            /// </summary>
            public bool ConvertJsonToObject(Type modelType, out object result)
            {
                try
                {
                    if (IsSameAsGenericTypes(modelType, typeof(BindableList<>), typeof(IEnumerable<>), typeof(IList<>), typeof(ICollection<>), typeof(IEnumerable<>), typeof(ISet<>), typeof(IReadOnlyList<>), typeof(IReadOnlyCollection<>)))
                    {
                        result = convertToBindableList(modelType);
                    }
                    else
                    {
                        if (IsSameAsGenericType(typeof(BindableObject<>), modelType))
                        {
                            result = convertToBindableObject(modelType);
                        }
                        else
                        {
                            var settings = getSettings();

                            result = JsonConvert.DeserializeObject(_rawValue, modelType, settings);
                        }
                    }
                    // Recorded before wrapping so the convert methods below reuse this value
                    // instead of parsing _rawValue again.
                    _parsedValues = result;
                    if (result is IBindable)
                    {
                        if (IsModel)
                        {
                            _context.Add("model", result as IBindable);
                        }
                        else
                            _context.Add(_subPath, result as IBindable);
                    }
                    else
                    {
                        object bindableObject = null;
                        // Example: an int parameter "age" with raw value "42" becomes 42 and is
                        // registered as a BindableObject<int> under "age"; a List<Order> or
                        // HashSet<Order> is registered as a BindableList<Order>.
                        if (IsSameAsGenericTypes(modelType, typeof(List<>), typeof(HashSet<>)))
                        {
                            bindableObject = convertToBindableList(modelType);
                        }
                        else
                        {
                            bindableObject = convertToBindableObject(modelType);
                        }

                        if (IsModel)
                        {
                            _context.Add("model", bindableObject as IBindable);
                        }
                        else
                            _context.Add(_subPath, bindableObject as IBindable);
                    }

                    return true;
                }
                catch
                {
                    // Parse and reflection errors inside the conversion land here; the caller gets
                    // null.
                    result = null;
                    return false;
                }
            }
        }
    }
}
