using System.Collections.Generic;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Extensions
{
    /// <summary>
    /// Extension methods for the <see cref="IDictionary{TKey, TValue}"/>.
    /// </summary>
    public static class StringObjectDictionaryExtensions
    {
        /// <summary>
        /// Gets value at the specified key from the dictionary.
        /// </summary>
        /// <typeparam name="TValue">Type of the value to check.</typeparam>
        /// <param name="data">Data to get from.</param>
        /// <param name="key">Key to get from.</param>
        /// <returns>Returns the value.</returns>
        public static TValue Value<TValue>(this IDictionary<string, object> data, string key)
        {
            // A missing key yields null, which casts to default for reference types and throws for
            // non-nullable value types.
            data.TryGetValue(key, out var value);
            // A wrong runtime type throws InvalidCastException. Numbers read by
            // JsonObjectConverter are long or decimal, not int.
            return (TValue)value;
        }

        /// <summary>
        /// Gets value at the specified key from the dictionary and
        /// assumes it is of type <see cref="IDictionary{TKey, TValue}"/>.
        /// </summary>
        /// <param name="data">Data to get from.</param>
        /// <param name="key">Key to get from.</param>
        /// <returns>Returns the value.</returns>
        public static IDictionary<string, object> Value(this IDictionary<string, object> data, string key)
        {
            return Value<IDictionary<string, object>>(data, key);
        }
    }
}
