using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using NationalInstruments.Skyline.DataStore.Core;
using NationalInstruments.Skyline.DataStore.Expressions;
using MQuery = NationalInstruments.SystemsManagementService.Infrastructure.Model.Query;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Extensions
{
    /// <summary>
    /// Extension methods for the <see cref="MQuery"/> class.
    /// that is responsible for querying an entity collection.
    /// </summary>
    public static class QueryExtensions
    {
        /// <summary>
        /// We currently set MaxTake to this because if we don't we'll run out of memory
        /// if we're retrieving a lot of data.
        /// </summary>
        public const int MaxTakeValue = 1000;

        private static readonly DictionaryKeysContainsExpressionReplacer<string, object> KeyContainsReplacer = new DictionaryKeysContainsExpressionReplacer<string, object>();

        /// <summary>
        /// Exceutes the <see cref="MQuery"/> using the <see cref="ISelectableDataProvider{T}"/>
        /// to return a collection of entities found that correspond to the
        /// query.
        /// </summary>
        /// <typeparam name="T">The type of entity being queried.</typeparam>
        /// <param name="query">The query.</param>
        /// <param name="provider">The Provider that we query with.</param>
        /// <returns>The entities matching the query.</returns>
        public static async Task<IEnumerable<object>>
            Execute<T>(this MQuery query, ISelectableDataProvider<T> provider)
        {
            // A null filter is passed to the provider when no filter text is given.
            Expression<Func<T, bool>> filter = null;
            if (!string.IsNullOrEmpty(query.Filter))
            {
                filter = ParseFilter<T>(query.Filter, query.FilterExpressionTransform);
            }

            LambdaExpression projection = null;
            if (!string.IsNullOrEmpty(query.Projection))
            {
                projection = ParseProjection<T>(query.Projection, query.ProjectionExpressionTransform);
            }

            // Skip defaults to 0 and Take to -1. MaxTakeValue is not applied here.
            var pagedQuery = new PaginationQuery(query.Skip ?? 0, query.Take ?? -1);
            return await provider.Get(filter, query.OrderBy, pagedQuery, projection);
        }

        /// <summary>
        /// Produces text in the filter language, for example "new Ns.T(Id,Name)" for a type with
        /// properties Id and Name.
        /// </summary>
        public static string CreateDefaultProjection<T>()
        {
            return $@"new {typeof(T).FullName}({string.Join(",", typeof(T).GetProperties().Select(p => p.Name))})";
        }

        internal static string CreateDefaultFilter()
        {
            // Filter text that matches every entity.
            return "True";
        }

        private static Expression<Func<T, bool>> ParseFilter<T>(string filter, Func<LambdaExpression, LambdaExpression> transform)
        {
            // The dictionary-key rewrite always runs first, so a caller's transform sees the
            // already rewritten expression.
            Func<LambdaExpression, LambdaExpression> transformWithKeyReplace = e =>
            {
                var modifiedExpression = KeyContainsReplacer.Modify(e) as LambdaExpression;
                return transform != null ? transform(modifiedExpression) : modifiedExpression;
            };
            var expression = FilterExpressionParser.Parse<T, bool>(filter);
            // The transform must keep the Func<T, bool> shape, or this cast throws.
            return (Expression<Func<T, bool>>)transformWithKeyReplace(expression);
        }

        private static LambdaExpression ParseProjection<T>(string projection, Func<LambdaExpression, LambdaExpression> transform)
        {
            // Unlike filters, projections do not get the dictionary-key rewrite.
            var expression = FilterExpressionParser.Parse(typeof(T), null, projection);
            if (transform != null)
            {
                expression = transform(expression);
            }

            return expression;
        }

        /// <summary>
        /// Converts a collection to a list.
        /// </summary>
        /// <param name="source">The collection to be converted to a list.</param>
        /// <typeparam name="T">The type of object contained in the collection.</typeparam>
        /// <returns>The converted list.</returns>
        public static List<T> ToList<T>(this IQueryable source)
            where T : class
        {
            var list = new List<T>();

            foreach (var item in source)
            {
                // Items of another type become null instead of throwing.
                list.Add(item as T);
            }

            return list;
        }
    }
}
