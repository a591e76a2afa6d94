using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Extensions
{
    /// <summary>
    /// Object comparer which compares objects based on properties and
    /// collection items instead of just memory references.
    /// </summary>
    public class DeepObjectComparer : IEqualityComparer<object>
    {
        /// <summary>
        /// Same seed and multiplier as the sequence hash, so a collection hashes the same whether
        /// it is reached here or through the enumerable helpers.
        /// </summary>
        private const int HashSeed = -2043608133;

        private const int HashMultiplier = -1521134295;

        /// <summary>
        /// Determines whether the specified objects are equal.
        /// </summary>
        /// <param name="x">The first object to compare.</param>
        /// <param name="y">The second object to compare.</param>
        /// <returns>True if the specified objects are equal; otherwise false.</returns>
        public bool Equals(object x, object y)
        {
            // First check their memory references
            if (x == y)
            {
                // Reference equality also covers the case where both are null.
                return true;
            }

            // If one is null and the other is not, then they are not equal
            if (x == null || y == null)
            {
                return false;
            }

            Type objectType = x.GetType();
            if (objectType != y.GetType())
            {
                // Values of different runtime types are never equal, even when their fields match.
                return false;
            }

            // For value types, compare based on all the fields
            if (objectType.IsValueType && !objectType.IsPrimitive && !objectType.IsEnum)
            {
                // If a value type, compare based on fields instead of memory reference
                var fields = objectType.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // Fields are compared recursively, so nested structs and collections inside a
                // struct are compared deeply. A self-referencing graph would recurse without end.
                return fields.All(field => this.Equals(field.GetValue(x), field.GetValue(y)));
            }
            else if (x is IEnumerable enumerable)
            {
                // If its a collection, compare each item in the collection
                var objectsY = y as IEnumerable;
                // Item order matters, and lengths must match.
                return enumerable.SequenceEqual(objectsY, this);
            }

            // For primitive value types or reference types that don't implement IEnumerable, use the default equals implementation
            return x.Equals(y);
        }

        /// <summary>
        /// Returns a hash code for the object.
        /// The hash code calculation is designed to give the same result as the EnumerableEqual operation.
        /// </summary>
        /// <param name="obj">The object.</param>
        /// <returns>A hash code for the object.</returns>
        public int GetHashCode(object obj)
        {
            if (obj == null)
            {
                // Null hashes to the default comparer's value for null.
                return EqualityComparer<object>.Default.GetHashCode(obj);
            }

            // Checked before the struct case so that any enumerable, including string, is hashed
            // item by item. This matches Equals, which compares strings as character sequences.
            if (obj is IEnumerable objEnum)
            {
                return objEnum.GetSequenceHashCode(this);
            }

            var objType = obj.GetType();
            if (objType.IsValueType && !objType.IsPrimitive && !objType.IsEnum)
            {
                var fields = objType.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                // Folds each field's FieldInfo rather than the field's value, so structs of the
                // same type get the same hash. That still agrees with Equals, only with more
                // collisions.
                return fields.Aggregate(HashSeed, (total, item) => (total * HashMultiplier) + (GetHashCode(item)));
            }

            // Primitives, enums and non-enumerable classes use their own hash, matching the
            // x.Equals(y) fallback.
            return obj.GetHashCode();
        }
    }
}
