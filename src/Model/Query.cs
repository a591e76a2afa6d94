using System;
using System.Linq.Expressions;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Model
{
    /// <summary>
    /// Carries filter, ordering and projection strings plus optional paging, with Skip used as a
    /// page number only when Take is set.
    /// </summary>
    public class Query
    {
        /// <summary>
        /// Gets or sets a filter in LINQ syntax.
        /// </summary>
        public string Filter { get; set; }

        /// <summary>
        /// Gets or sets an OrderBy clause in LINQ syntax.
        /// </summary>
        public string OrderBy { get; set; }

        /// <summary>
        /// Gets or sets a projection in LINQ syntax.
        /// </summary>
        public string Projection { get; set; }

        /// <summary>
        /// Gets or sets the number of records that will be skipped.
        /// Skipping zero records is the same as not setting Skip.
        /// </summary>
        public int? Skip { get; set; }

        /// <summary>
        /// Gets or sets the number of records that will be retrieved.
        /// Setting Take is required to use Skip as a page number.
        /// </summary>
        public int? Take { get; set; }

        /// <summary>
        /// Pure function that converts a parsed LINQ filter into another LINQ expression (or null).
        /// </summary>
        public Func<LambdaExpression, LambdaExpression> FilterExpressionTransform { get; set; }

        /// <summary>
        /// Pure function that converts a parsed LINQ projection into another LINQ expression (or null).
        /// </summary>
        public Func<LambdaExpression, LambdaExpression> ProjectionExpressionTransform { get; set; }
    }
}
