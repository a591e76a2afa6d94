using System.Collections;
using System.Collections.Generic;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Extensions
{
    /// <summary>
    /// A static class that provides extension methods
    /// for the <see cref="IEnumerable{T}"/> interface.
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Same seed and multiplier as EnumerableEqualityComparer and DeepObjectComparer, so the
        /// hashes agree across all three.
        /// </summary>
        private const int HashSeed = -2043608133;

        private const int HashMultiplier = -1521134295;

        /// <summary>
        /// Determines whether two sequences contain equal items.
        /// </summary>
        /// <typeparam name="T">The type of items.</typeparam>
        /// <param name="sequence">The first collection to be compared.</param>
        /// <param name="otherSequence">The second collection to be compared.</param>
        /// <param name="itemComparer">The equality comparer used to judge equality of items in each sequence.</param>
        /// <returns>True if the two sequences have equal items, False otherwise.</returns>
        public static bool EnumerableEqual<T>(this IEnumerable<T> sequence, IEnumerable<T> otherSequence, IEqualityComparer<T> itemComparer)
        {
            // A new comparer per call. Null handling follows EnumerableEqualityComparer.Equals.
            var comparer = new EnumerableEqualityComparer<T>(itemComparer);
            return comparer.Equals(sequence, otherSequence);
        }

        /// <summary>
        /// Determines whether two sequences contain equal items.
        /// </summary>
        /// <typeparam name="T">The type of items.</typeparam>
        /// <param name="sequence">The first collection to be compared.</param>
        /// <param name="otherSequence">The second collection to be compared.</param>
        /// <returns>True if the two sequences have equal items, False otherwise.</returns>
        public static bool EnumerableEqual<T>(this IEnumerable<T> sequence, IEnumerable<T> otherSequence)
        {
            var comparer = new EnumerableEqualityComparer<T>();
            return comparer.Equals(sequence, otherSequence);
        }

        /// <summary>
        /// Returns a hash code for the collection.
        /// </summary>
        /// <typeparam name="T">The type of items in the <see cref="IEnumerable{T}"/>.</typeparam>
        /// <param name="sequence">The collection.</param>
        /// <returns>A hash code for the collection.</returns>
        public static int GetEnumerableHashCode<T>(this IEnumerable<T> sequence)
        {
            var comparer = new EnumerableEqualityComparer<T>();
            // A null sequence returns the seed.
            return comparer.GetHashCode(sequence);
        }

        /// <summary>
        /// Determines whether two sequences contain equal items.
        /// </summary>
        /// <param name="sequenceX">The first collection to be compared.</param>
        /// <param name="sequenceY">The second collection to be compared.</param>
        /// <param name="itemEqualityComparer">An object used to judge equality between collection items.</param>
        /// <returns>True if the two sequences have equal items, False otherwise.</returns>
        public static bool SequenceEqual(this IEnumerable sequenceX, IEnumerable sequenceY, IEqualityComparer<object> itemEqualityComparer)
        {
            // The same reference, or both null, are equal without enumerating.
            if (sequenceX == sequenceY)
            {
                return true;
            }

            if (sequenceX == null || sequenceY == null)
            {
                return false;
            }

            // The enumerators are not disposed. Iteration stops at the first mismatch.
            var enumeratorX = sequenceX.GetEnumerator();
            var enumeratorY = sequenceY.GetEnumerator();
            var hasX = enumeratorX.MoveNext();
            var hasY = enumeratorY.MoveNext();

            // Advances both enumerators in step. After the loop, at least one has run out.
            while (hasX && hasY)
            {
                if (!itemEqualityComparer.Equals(enumeratorX.Current, enumeratorY.Current))
                {
                    return false;
                }

                hasX = enumeratorX.MoveNext();
                hasY = enumeratorY.MoveNext();
            }

            // We need to check that both enumerations have finished before returning true
            return hasX == hasY;
        }

        /// <summary>
        /// Returns a hash code for the sequence of items.
        /// The hash code calculation is designed to give the same result as the SequenceEqual operation.
        /// </summary>
        /// <param name="sequence">The sequence.</param>
        /// <param name="itemEqualityComparer">An object used to judge equality between items.</param>
        /// <returns>A hash code for the sequence.</returns>
        public static int GetSequenceHashCode(this IEnumerable sequence, IEqualityComparer<object> itemEqualityComparer)
        {
            if (sequence == null)
            {
                // Null hashes to the default comparer's value for null, matching
                // DeepObjectComparer.GetHashCode.
                return EqualityComparer<IEnumerable>.Default.GetHashCode(sequence);
            }

            var hash = HashSeed;
            foreach (var item in sequence)
            {
                // Same order-sensitive fold as EnumerableEqualityComparer. Each item goes through
                // the supplied comparer, so nested collections hash deeply.
                hash = (hash * HashMultiplier) + itemEqualityComparer.GetHashCode(item);
            }

            return hash;
        }
    }
}
