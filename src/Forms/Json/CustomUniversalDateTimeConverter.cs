using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;

namespace Forms.Json
{
    /// <summary>
    /// Reads dates posted as text in any of the given formats, tried in list order, as UTC. Dates
    /// that the reader already recognised are kept as they are, and null or an empty string gives
    /// null for DateTime? and the default for DateTime.
    /// </summary>
    public class CustomUniversalDateTimeConverter : JsonConverter
    {
        public List<string> Formats { get; set; }

        public override bool CanWrite { get { return false; } }

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(DateTime) || objectType == typeof(DateTime?);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null || reader.Value as string == string.Empty)
                return objectType == typeof(DateTime) ? (object)default(DateTime) : null;
            if (reader.Value is DateTime)
                return reader.Value;

            DateTime result;
            if (DateTime.TryParseExact(reader.Value.ToString(), Formats.ToArray(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out result))
                return result;
            throw new JsonSerializationException(string.Format("'{0}' is not a date in any of the known formats", reader.Value));
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
