using System.Collections.Generic;
using System.Linq;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Extensions
{
    /// <summary>
    /// Determines whether two sequenced collections contain equal item values.
    /// Order is taken into account when generating the hash code value, so a set of items
    /// containing "[1,2]" will produce a different hash code than "[2,1]".
    /// </summary>
    /// <typeparam name="T">The type of collection items.</typeparam>
    public class EnumerableEqualityComparer<T> : IEqualityComparer<IEnumerable<T>>
    {
        /// <summary>
        /// Matches the constants in EnumerableExtensions, so both helpers produce the same hash for
        /// the same items.
        /// </summary>
        private const int HashSeed = -2043608133;

        private const int HashMultiplier = -1521134295;

        private IEqualityComparer<T> _itemEqualityComparer;

        /// <summary>
        /// Initializes a new instance of the <see cref="EnumerableEqualityComparer{T}"/> class
        /// with the default equality identifier for the member type.
        /// </summary>
        public EnumerableEqualityComparer()
        {
            // Falls back to the default comparer for T, so items use their own Equals and
            // GetHashCode.
            _itemEqualityComparer = EqualityComparer<T>.Default;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="EnumerableEqualityComparer{T}"/> class
        /// with the specified collection item equality identifier.
        /// </summary>
        /// <param name="itemEqualityComparer">An object used to judge equality between collection items.</param>
        public EnumerableEqualityComparer(IEqualityComparer<T> itemEqualityComparer)
        {
            // Assumes the caller supplies a comparer. A null one fails only when the comparer is
            // first used.
            _itemEqualityComparer = itemEqualityComparer;
        }

        /// <inheritdoc />
        public bool Equals(IEnumerable<T> x, IEnumerable<T> y)
        {
            if (x == null && y == null)
            {
                return true;
            }

            // A null sequence equals only another null sequence. Otherwise items are compared
            // pairwise in order.
            return x != null && y != null && x.SequenceEqual(y, _itemEqualityComparer);
        }

        /// <inheritdoc />
        public int GetHashCode(IEnumerable<T> obj)
        {
            var hash = HashSeed;
            if (obj != null)
            {
                // Order-sensitive fold. For items a and b the hash is (seed*M + h(a))*M + h(b), so
                // [1,2] and [2,1] differ. Overflow wraps, since the build is unchecked by default.
                hash = obj.Aggregate(hash, (total, item) => (total * HashMultiplier) + (item == null ? 0 : _itemEqualityComparer.GetHashCode(item)));
            }

            // Null and empty sequences both hash to the seed. That is harmless, because Equals
            // treats them as different.
            return hash;
        }
    }
}
