using System;
using System.Collections.Generic;
using System.Dynamic;
using Forms.Mvc.ModelBinders;
using Newtonsoft.Json;

namespace Forms.FormBinders
{
    /// <summary>
    /// A posted value that no action parameter took: its raw JSON with the path, name and
    /// visibility it was posted with. It converts, also through dynamic, to a plain type or to a
    /// bindable that keeps that path and visibility.
    /// </summary>
    public class DynamicJsonObject : DynamicObject
    {
        public DynamicJsonObject(string rawJson, string fullPath, string name, bool isVisible)
        {
            RawJson = rawJson;
            FullPath = fullPath;
            Name = name;
            IsVisible = isVisible;
        }

        public string RawJson { get; private set; }
        public string FullPath { get; private set; }
        public string Name { get; private set; }
        public bool IsVisible { get; private set; }

        /// <summary>
        /// Returns false where the JSON does not convert to the type.
        /// </summary>
        public bool ConvertJsonToObject(Type type, ref object result)
        {
            var definition = type.IsGenericType ? type.GetGenericTypeDefinition() : null;
            var isBindable = definition == typeof(BindableObject<>) || definition == typeof(BindableList<>);
            var valueType = !isBindable ? type
                : definition == typeof(BindableList<>) ? typeof(List<>).MakeGenericType(type.GetGenericArguments()) : type.GetGenericArguments()[0];
            try
            {
                var value = JsonConvert.DeserializeObject(RawJson, valueType, FormJsonAttribute.JsonModelBinder.getSettings());
                result = isBindable ? Activator.CreateInstance(type, value, FullPath, null, Name, IsVisible) : value;
                return true;
            }
            catch (JsonException)
            {
                return false;
            }
        }

        public override bool TryConvert(ConvertBinder binder, out object result)
        {
            result = null;
            return ConvertJsonToObject(binder.Type, ref result);
        }
    }
}
