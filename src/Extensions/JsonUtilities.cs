using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using NationalInstruments.SystemLink.ServiceBase;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Extensions
{
    /// <summary>
    /// A utilities class for Json serialization/deserialization.
    /// </summary>
    public static class JsonUtilities
    {
        /// <summary>
        /// camelCase names and named enum values are used on both the read and write side, so a
        /// round trip keeps the same shape.
        /// </summary>
        private static readonly JsonSerializerOptions _serializerSettings = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Converters =
            {
                new JsonStringEnumMemberConverter(),
            },
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        };

        /// <summary>
        /// Same as the options above, plus JsonObjectConverter, so object-typed members come back
        /// as long, decimal, bool, DateTime, string, list or dictionary instead of JsonElement.
        /// </summary>
        private static readonly JsonSerializerOptions _customObjectSerializerSettings = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            Converters =
            {
                new JsonStringEnumMemberConverter(),
                new JsonObjectConverter(),
            },
            NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
        };

        /// <summary>
        /// Deserializes the <paramref name="value"/> into an object of type <typeparamref name="T"/>.
        /// </summary>
        /// <typeparam name="T">The type to deserialize to.</typeparam>
        /// <param name="value">The JSON to deseerialize.</param>
        /// <returns>Returns the deserialized value of the provided <paramref name="value"/></returns>
        public static T Deserialize<T>(this string value)
        {
            return JsonSerializer.Deserialize<T>(value, _serializerSettings);
        }

        /// <summary>
        /// Deserializes  the <paramref name="value"/> into an object of type <typeparamref name="T"/> using customer object conversion.
        /// Any member of type <see cref="object"/> will be deserialized.
        /// </summary>
        /// <typeparam name="T">The type to deserialize to.</typeparam>
        /// <param name="value">The JSON to deseerialize.</param>
        /// <returns>Returns the deserialized value of the provided <paramref name="value"/></returns>
        public static T DeserializeCustomObject<T>(this string value)
        {
            return JsonSerializer.Deserialize<T>(value, _customObjectSerializerSettings);
        }

        /// <summary>
        /// Deserializes  the <paramref name="value"/> into an object of type <see cref="IDictionary{TKey, TValue}"/> using customer object conversion.
        /// Any member of type <see cref="object"/> will be deserialized.
        /// </summary>
        /// <param name="value">The JSON to deseerialize.</param>
        /// <returns>Returns the deserialized value of the provided <paramref name="value"/> into an <see cref="IDictionary{TKey, TValue}"/></returns>
        public static IDictionary<string, object> DeserializeCustomObject(this string value)
        {
            // Object-typed values inside the dictionary are also converted, and nested objects
            // become Dictionary<string, object>.
            return DeserializeCustomObject<Dictionary<string, object>>(value);
        }

        /// <summary>
        /// Serializes the provided <paramref name="value"/>.
        /// </summary>
        /// <param name="value">The object to serialize.</param>
        /// <returns>Returns the serialized JSON.</returns>
        public static string Serialize(this object value)
        {
            // Always uses the plain options, because writing goes by runtime type anyway.
            return JsonSerializer.Serialize(value, _serializerSettings);
        }
    }
}
