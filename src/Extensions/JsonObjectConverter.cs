using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Extensions
{
    /// <summary>
    /// The <see cref="System.Text.Json"/> object converter.
    /// Recursively deserializes to <see cref="object"/> instances
    /// for all members in case they need to be of type object instead of string.
    /// </summary>
    public class JsonObjectConverter : JsonConverter<object>
    {
        /// <summary>
        /// Serializes <paramref name="value"/>.
        /// </summary>
        /// <param name="writer"><see cref="Utf8JsonWriter"/>.</param>
        /// <param name="value">Value to serialize.</param>
        /// <param name="options">Serializer options to use.</param>
        public override void Write(Utf8JsonWriter writer, object value, JsonSerializerOptions options)
        {
            // Serializes by runtime type, so properties of derived types are written, not just
            // those of object.
            JsonSerializer.Serialize(writer, value, value?.GetType(), options);
        }

        /// <summary>
        /// Deserializes from <paramref name="reader"/> into an object of type <see cref="object"/>.
        /// </summary>
        /// <param name="reader">Reader to deserialize.</param>
        /// <param name="typeToConvert">Type to convert to</param>
        /// <param name="options">Optional options.</param>
        /// <returns>Returns deserialized objects.</returns>
        public override object Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            return ReadObject(ref reader);
        }

        /// <summary>
        /// The reader must be on the value's first token. For arrays and objects it returns
        /// positioned on the matching end token.
        /// </summary>
        private object ReadObject(ref Utf8JsonReader reader)
        {
            if (reader.TokenType == JsonTokenType.Number)
            {
                // Integers come back as long. A larger value or a fraction falls through to
                // decimal.
                if (reader.TryGetInt64(out var numInt64))
                {
                    return numInt64;
                }

                // A number that fits neither long nor decimal, such as 1e400, reaches the
                // NotSupportedException below.
                if (reader.TryGetDecimal(out var numDecimal))
                {
                    return numDecimal;
                }
            }
            else if (reader.TokenType == JsonTokenType.True)
            {
                return true;
            }
            else if (reader.TokenType == JsonTokenType.False)
            {
                return false;
            }
            else if (reader.TokenType == JsonTokenType.String)
            {
                // Strings in ISO 8601 form become DateTime. Any other string stays a string, so
                // text that happens to look like a date changes type.
                if (reader.TryGetDateTime(out var dateTime))
                {
                    return dateTime;
                }

                return reader.GetString();
            }
            else if (reader.TokenType == JsonTokenType.Null)
            {
                return null;
            }
            else if (reader.TokenType == JsonTokenType.StartArray)
            {
                var arr = new List<object>();
                while (reader.Read() && reader.TokenType != JsonTokenType.EndArray)
                {
                    arr.Add(ReadObject(ref reader));
                }

                return arr;
            }
            else if (reader.TokenType == JsonTokenType.StartObject)
            {
                var obj = new Dictionary<string, object>();
                // Property names are read directly, so a later duplicate key overwrites an earlier
                // one.
                while (reader.Read() && reader.TokenType != JsonTokenType.EndObject)
                {
                    var propertyName = reader.GetString();
                    // Moves from the property name to its value token before recursing.
                    reader.Read();
                    obj[propertyName] = ReadObject(ref reader);
                }

                return obj;
            }

            throw new NotSupportedException("Could not deserialize object type");
        }
    }
}
