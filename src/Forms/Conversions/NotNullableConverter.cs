using System;
using System.Globalization;
using Newtonsoft.Json;

namespace Forms.Conversions
{
    /// <summary>
    /// Reads a null or empty JSON value as the default of the value type instead of failing.
    /// </summary>
    public class NotNullableConverter<T> : JsonConverter where T : struct
    {
        public override bool CanWrite { get { return false; } }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(T);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.Value == null || reader.Value as string == string.Empty)
                return default(T);
            return Convert.ChangeType(reader.Value, typeof(T), CultureInfo.InvariantCulture);
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
