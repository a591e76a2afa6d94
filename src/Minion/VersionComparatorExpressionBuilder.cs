using System;
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    /// <summary>
    /// Builds strongly-typed expressions required to perform version comparison of minion packages in MongoDB.
    /// The MongoExpression builder has some limitations and its expected by the user to pass expression as similar as possible as
    /// the expression the user whants to query for. Ex.: The user input:
    /// ((version.CompareTo("13.1") ComparatorCode 256) || (version.CompareTo("13.1") == 256 && version.GetBoolean("FUNC") ComparatorCode false))
    /// The expected expression builder by the user is almost the same with exception of if statements due to the way Mongo deserializes the packageVersion array.
    /// If there is only one element in the array the deserializer will store it as an single VersionGroup not a single-entry array. To handle this if else statements have
    /// been added to the expressions.
    /// </summary>
    public class VersionComparatorExpressionBuilder
    {
        /// <summary>
        /// Builds the expression which will be used to perform a comparison between a user requested comparator and packages in Mongo.
        /// </summary>
        public Expression Build(ParameterExpression parameter, string packageName, string version, ExpressionType type)
        {
            // The requested version is split into ordered groups, for example "13.1b2" gives ("",
            // 13), (".", 1), ("b", 2); the group count decides how many index positions of the
            // stored array are tested.
            List<VersionGroup> versionGroups = VersionGroupExtractor.Extract(version);

            // Yields the stored groups of this package as a VersionGroup[] expression, so the
            // builders below can take its length and index it.
            var packageVersionGroupsAccessor = BuildPackageVersionGroupsAccessor(parameter, packageName);

            return BuildExpressionForVersionGroups(type, packageVersionGroupsAccessor, versionGroups);
        }

        private Expression BuildExpressionForVersionGroups(ExpressionType expressionType, Expression getter, List<VersionGroup> groups)
        {
            // Only the six comparison node types are supported; any other type throws, so callers
            // must filter with the same set the visitor accepts.
            switch (expressionType)
            {
                case ExpressionType.Equal:
                    return BuildEqualsComparatorExpression(getter, groups);
                case ExpressionType.NotEqual:
                    return BuildNotEqualsComparatorExpression(getter, groups);
                case ExpressionType.LessThan:
                    // Less-than passes the "or equal" factory for leading groups and the strict
                    // one for the deciding group; the flag lets a shorter stored version whose groups
                    // do not pass the requested ones count as older.
                    return BuildStrictComparatorExpression(Expression.LessThanOrEqual, Expression.LessThan, getter, groups, isLessThanOperation: true);
                case ExpressionType.GreaterThan:
                    return BuildStrictComparatorExpression(Expression.GreaterThanOrEqual, Expression.GreaterThan, getter, groups, isLessThanOperation: false);
                case ExpressionType.GreaterThanOrEqual:
                    return BuildOrEqualsComparatorExpression(Expression.GreaterThanOrEqual, Expression.GreaterThan, getter, groups, isLessThanOperation: false);
                case ExpressionType.LessThanOrEqual:
                    return BuildOrEqualsComparatorExpression(Expression.LessThanOrEqual, Expression.LessThan, getter, groups, isLessThanOperation: true);
                default:
                    throw new InvalidOperationException();
            }
        }

        /// <summary>
        /// Builds an expression which checks for packages which have versions different from the one compared with.
        /// </summary>
        /// <param name="packageVersionGroupsAccessor">Expression which represents the strongly typed array.</param>
        /// <param name="versionGroups">List of groups for which comparison should be performed.</param>
        /// <returns>Resulting expression containing the comparison logic for every group provided.</returns>
        private Expression BuildNotEqualsComparatorExpression(Expression packageVersionGroupsAccessor, List<VersionGroup> versionGroups)
        {
            // A version differs if any group differs, so the per-index checks are joined with
            // OrElse.
            List<Expression> ifStatements = new List<Expression>();

            for (int i = 0; i < versionGroups.Count; ++i)
            {
                BuildPackageVersionGroupGetter(packageVersionGroupsAccessor, i, out Expression packageNonDigitGroup, out Expression packageDigitGroup);

                var compareToMethodInfo = typeof(string).GetMethod("CompareTo", new Type[] { typeof(string) });
                var expressionNonDigitGroupComparison = Expression.Call(packageNonDigitGroup, compareToMethodInfo, Expression.Constant(versionGroups[i].NonDigitGroup));
                // A negative DigitGroup means the requested group has no digits, so only its text
                // part is compared.
                var comparisonCriteria = (versionGroups[i].DigitGroup >= 0) ?
                    Expression.OrElse(Expression.NotEqual(expressionNonDigitGroupComparison, Expression.Constant(0)), Expression.NotEqual(packageDigitGroup, Expression.Constant(versionGroups[i].DigitGroup))) :
                    Expression.NotEqual(expressionNonDigitGroupComparison, Expression.Constant(0));

                // When the stored array has no element at this index the versions have a different
                // group count, so the check yields true.
                ifStatements.Add(BuildCheckForArrayLength(packageVersionGroupsAccessor, i, comparisonCriteria, Expression.Constant(true)));
            }

            return ChainExpressionsWithOrElse(ifStatements);
        }

        /// <summary>
        /// Builds an expression which checks for packages with equals versions to the one compared with.
        /// </summary>
        /// <param name="packageVersionGroupsAccessor">Expression which represents the strongly typed array.</param>
        /// <param name="versionGroups">List of groups for which comparison should be performed.</param>
        /// <returns>Resulting expression containing the comparison logic for every group provided.</returns>
        private Expression BuildEqualsComparatorExpression(Expression packageVersionGroupsAccessor, List<VersionGroup> versionGroups)
        {
            // Equality needs every requested group to match, so the per-index checks are joined
            // with AndAlso.
            List<Expression> ifStatements = new List<Expression>();

            for (int i = 0; i < versionGroups.Count; ++i)
            {
                BuildPackageVersionGroupGetter(packageVersionGroupsAccessor, i, out Expression packageNonDigitGroup, out Expression packageDigitGroup);

                var compareToMethodInfo = typeof(string).GetMethod("CompareTo", new Type[] { typeof(string) });
                var expressionNonDigitGroupComparison = Expression.Call(packageNonDigitGroup, compareToMethodInfo, Expression.Constant(versionGroups[i].NonDigitGroup));

                var comparisonCriteria = (versionGroups[i].DigitGroup >= 0) ?
                    BuildAndAlsoComparisonForGroup(Expression.Equal, packageNonDigitGroup, packageDigitGroup, versionGroups[i]) :
                    Expression.Equal(expressionNonDigitGroupComparison, Expression.Constant(0));

                // A stored array shorter than the requested group list can never be equal, so a
                // missing index yields false.
                ifStatements.Add(BuildCheckForArrayLength(packageVersionGroupsAccessor, i, comparisonCriteria, Expression.Constant(false)));
            }

            return ChainExpressionsWithAndAlso(ifStatements);
        }

        /// <summary>
        /// Builds the if statement which checks for the array length.
        /// </summary>
        /// <param name="packageVersionGroupsAccessor">The mock packageVersionGroupsAccessorExpression representing the array which contains the package versions.</param>
        /// <param name="currentIndex">Index which will be used to access the current indexed member of the array.</param>
        private Expression BuildCheckForArrayLength(Expression packageVersionGroupsAccessor, int currentIndex, Expression isValidIndexExpression, Expression isInvalidIndexExpression)
        {
            // Both branches repeat the length test instead of one conditional, which keeps the
            // result a plain boolean OrElse/AndAlso tree for the query translator; with length 2
            // and index 3 only the second branch applies.
            return Expression.OrElse(
                Expression.AndAlso(
                    Expression.GreaterThan(
                        Expression.ArrayLength(packageVersionGroupsAccessor),
                        Expression.Constant(currentIndex)),
                        isValidIndexExpression),
                Expression.AndAlso(Expression.LessThanOrEqual(Expression.ArrayLength(packageVersionGroupsAccessor),
                        Expression.Constant(currentIndex)),
                        isInvalidIndexExpression)
                    );
        }

        /// <summary>
        /// Builds the expression which represents the packages version groups.
        /// </summary>
        /// <param name="packageName">The package for which the current operation is applied.</param>
        /// <returns>Strongly-typed array which represents the package version groups accessor.</returns>
        private Expression BuildPackageVersionGroupsAccessor(ParameterExpression parameter, string packageName)
        {
            // The member names "packages" and "packageVersions" must match the property names of
            // the parameter type, or Expression.Property throws.
            var minionPackageMemberExpression = Expression.Property(parameter, "packages");
            var packageVersionsMemberExpression = Expression.Property(minionPackageMemberExpression, "packageVersions");

            // The package name is escaped the same way it is when stored as a Mongo key, otherwise
            // the lookup would use a different key.
            var escapedPackageName = MinionPackagesDataPropertyHelpers.EscapeMongoKey(packageName);
            // Calls the indexer of the packageVersions type with the escaped name as its only
            // argument.
            var packageVersionGroupsListAccessor = Expression.Call(packageVersionsMemberExpression, packageVersionsMemberExpression.Type.GetMethod("get_Item"), Expression.Constant(escapedPackageName));
            return Expression.Convert(packageVersionGroupsListAccessor, typeof(VersionGroup[]));
        }

        /// <summary>
        /// Builds the getters of the group by the index.
        /// </summary>
        /// <param name="nonDigitGroup">Strongly-typed expression which represents the package string group value.</param>
        /// <param name="digitGroup">Strongly-typed expression which represents the package digital group value.</param>
        private void BuildPackageVersionGroupGetter(Expression packageVersionGroupsListAccessor, int versionGroupIndex, out Expression nonDigitGroup, out Expression digitGroup)
        {
            var arrayIndexExpression = Expression.ArrayIndex(packageVersionGroupsListAccessor, Expression.Constant(versionGroupIndex));
            var versionNonDigitGroupAccessorExpression = Expression.Property(arrayIndexExpression, nameof(VersionGroup.NonDigitGroup));
            var versionDigitGroupAccessorExpression = Expression.Property(arrayIndexExpression, nameof(VersionGroup.DigitGroup));

            // The explicit conversions give the comparison builders string and int operands, as
            // CompareTo and the integer comparisons require.
            nonDigitGroup = Expression.Convert(versionNonDigitGroupAccessorExpression, typeof(string));
            digitGroup = Expression.Convert(versionDigitGroupAccessorExpression, typeof(int));
        }

        /// <summary>
        /// Builds an expression which checks for packages that are either equal to or bigger/smaller than the one compared with.
        /// </summary>
        /// <param name="packageVersionGroupsAccessor">Expression which represents the strongly typed array.</param>
        /// <param name="versionGroups">List of groups for which comparison should be performed.</param>
        /// <returns>Resulting expression containing the comparison logic for every group provided.</returns>
        private Expression BuildOrEqualsComparatorExpression(Func<Expression, Expression, BinaryExpression> orEqualOperatorFactoryMethod, Func<Expression, Expression, BinaryExpression> strictOperatorFactoryMethod, Expression packageVersionGroupsAccessor, List<VersionGroup> versionGroups, bool isLessThanOperation)
        {
            List<Expression> ifStatements = new List<Expression>();

            for (int i = 0; i < versionGroups.Count; ++i)
            {
                // Prefix i + 1 means "the first i groups tie and group i decides"; for groups (a,
                // b, c) the prefixes are [a], [a, b], [a, b, c].
                var versionGroupsDecomposition = versionGroups.Take(i + 1).ToList();
                // Only the full-length prefix may end in equality; shorter prefixes must win
                // strictly at their last group, otherwise a tie there would pass without the later
                // groups being checked.
                var prefixComparison = (i == versionGroups.Count - 1) ?
                    BuildOrEqualsIterativeComparatorExpression(orEqualOperatorFactoryMethod, strictOperatorFactoryMethod, packageVersionGroupsAccessor, versionGroupsDecomposition) :
                    BuildStrictIterativeComparatorExpression(orEqualOperatorFactoryMethod, strictOperatorFactoryMethod, packageVersionGroupsAccessor, versionGroupsDecomposition);

                // If the stored version ends before index i, it is smaller when its groups do not
                // pass the requested ones, so the result can be true only for less-than operations.
                ifStatements.Add(BuildCheckForArrayLength(packageVersionGroupsAccessor, i, prefixComparison, BuildShorterVersionExpression(orEqualOperatorFactoryMethod, strictOperatorFactoryMethod, packageVersionGroupsAccessor, versionGroups, i, isLessThanOperation)));
            }

            return ChainExpressionsWithOrElse(ifStatements);
        }

        /// <summary>
        /// Builds an iterative expression which checks for packages that are either equal to or bigger/smaller than the one compared with.
        /// </summary>
        /// <param name="packageVersionGroupsAccessor">Expression which represents the strongly typed array.</param>
        /// <param name="versionGroups">List of groups for which comparison should be performed.</param>
        /// <returns>Resulting expression containing the comparison logic for every group provided.</returns>
        private Expression BuildOrEqualsIterativeComparatorExpression(Func<Expression, Expression, BinaryExpression> orEqualOperatorFactoryMethod, Func<Expression, Expression, BinaryExpression> strictOperatorFactoryMethod, Expression packageVersionGroupsAccessor, List<VersionGroup> versionGroups)
        {
            List<Expression> ifStatements = new List<Expression>();

            for (int i = 0; i < versionGroups.Count; ++i)
            {
                BuildPackageVersionGroupGetter(packageVersionGroupsAccessor, i, out Expression packageNonDigitGroup, out Expression packageDigitGroup);

                // Groups before the last are required to tie or be on the right side; only the
                // last group of this prefix uses the inclusive final check.
                Expression comparisonExpression = ((i == versionGroups.Count - 1) ? BuildOrEqualsCurrentStepGroupComparisonExpression(orEqualOperatorFactoryMethod, strictOperatorFactoryMethod, packageNonDigitGroup, packageDigitGroup, versionGroups[i]) :
                    BuildAndAlsoComparisonForGroup(orEqualOperatorFactoryMethod, packageNonDigitGroup, packageDigitGroup, versionGroups[i]));

                ifStatements.Add(comparisonExpression);
            }

            return ChainExpressionsWithAndAlso(ifStatements);
        }

        /// <summary>
        /// Builds an expression which checks for packages that are strictly bigger or smaller than the one compared with.
        /// </summary>
        /// <param name="packageVersionGroupsAccessor">Expression which represents the strongly typed array.</param>
        /// <param name="versionGroups">List of groups for which comparison should be performed.</param>
        /// <returns>Resulting expression containing the comparison logic for every group provided.</returns>
        private Expression BuildStrictComparatorExpression(Func<Expression, Expression, BinaryExpression> orEqualOperatorFactoryMethod, Func<Expression, Expression, BinaryExpression> strictOperatorFactoryMethod, Expression packageVersionGroupsAccessor, List<VersionGroup> versionGroups, bool isLessThanOperation)
        {
            List<Expression> ifStatements = new List<Expression>();

            for (int i = 0; i < versionGroups.Count; ++i)
            {
                var versionGroupsDecomposition = versionGroups.Take(i + 1).ToList();
                var prefixComparison = BuildStrictIterativeComparatorExpression(orEqualOperatorFactoryMethod, strictOperatorFactoryMethod, packageVersionGroupsAccessor, versionGroupsDecomposition);

                ifStatements.Add(BuildCheckForArrayLength(packageVersionGroupsAccessor, i, prefixComparison, BuildShorterVersionExpression(orEqualOperatorFactoryMethod, strictOperatorFactoryMethod, packageVersionGroupsAccessor, versionGroups, i, isLessThanOperation)));
            }

            return ChainExpressionsWithOrElse(ifStatements);
        }

        /// <summary>
        /// Builds the check for a stored version with exactly <paramref name="length"/> groups: for less-than operations it is
        /// smaller when each of its groups ties with or is below the requested group at the same index; otherwise it never matches.
        /// </summary>
        private Expression BuildShorterVersionExpression(Func<Expression, Expression, BinaryExpression> orEqualOperatorFactoryMethod, Func<Expression, Expression, BinaryExpression> strictOperatorFactoryMethod, Expression packageVersionGroupsAccessor, List<VersionGroup> versionGroups, int length, bool isLessThanOperation)
        {
            if (!isLessThanOperation)
            {
                return Expression.Constant(false);
            }

            // The length test comes first, so the groups are read only where they are stored.
            return Expression.AndAlso(
                Expression.Equal(Expression.ArrayLength(packageVersionGroupsAccessor), Expression.Constant(length)),
                BuildOrEqualsIterativeComparatorExpression(orEqualOperatorFactoryMethod, strictOperatorFactoryMethod, packageVersionGroupsAccessor, versionGroups.Take(length).ToList()));
        }

        /// <summary>
        /// Builds an iterative expression which checks for packages that are strictly bigger or smaller than the one compared with.
        /// </summary>
        /// <param name="packageVersionGroupsAccessor">Expression which represents the strongly typed array.</param>
        /// <param name="versionGroups">List of groups for which comparison should be performed.</param>
        /// <returns>Resulting expression containing the comparison logic for every group provided.</returns>
        private Expression BuildStrictIterativeComparatorExpression(Func<Expression, Expression, BinaryExpression> orEqualOperatorFactoryMethod, Func<Expression, Expression, BinaryExpression> strictOperatorFactoryMethod, Expression packageVersionGroupsAccessor, List<VersionGroup> versionGroups)
        {
            List<Expression> ifStatements = new List<Expression>();

            for (int i = 0; i < versionGroups.Count; ++i)
            {
                BuildPackageVersionGroupGetter(packageVersionGroupsAccessor, i, out Expression packageNonDigitGroup, out Expression packageDigitGroup);

                // Same shape as the inclusive variant, but the last group must win strictly.
                Expression comparisonExpression = ((i == versionGroups.Count - 1) ? BuildStrictCurrentStepGroupComparisonExpression(orEqualOperatorFactoryMethod, strictOperatorFactoryMethod, packageNonDigitGroup, packageDigitGroup, versionGroups[i]) :
                    BuildAndAlsoComparisonForGroup(orEqualOperatorFactoryMethod, packageNonDigitGroup, packageDigitGroup, versionGroups[i]));

                ifStatements.Add(comparisonExpression);
            }

            return ChainExpressionsWithAndAlso(ifStatements);
        }

        /// <summary>
        /// Builds an expression based on the passed parameters. The final expression structure will be as follows:
        /// (packageNonDigitGroup > 0 || (packageNonDigitGroup >= 0 && packageDigitGroup > versionGroup.DigitGroup)
        /// </summary>
        /// <param name="groupOperatorFactoryMethod">Expression for performing version group comparison - ex.: packageNonDigitGroup >= 0.</param>
        /// <param name="lastGroupOperatorFactoryMethod">Expression for performing strict version group comparison - ex.: packageDigitGroup > versionGroup.DigitGroup.</param>
        /// <param name="nonDigitGroupAccessor">Strongly-type expression which represents the package version non-digit group.</param>
        /// <param name="digitGroupAccessor">Strongly-type expression which represents the package version digit group.</param>
        /// <param name="versionGroup">User-requested version group.</param>
        private Expression BuildStrictCurrentStepGroupComparisonExpression(Func<Expression, Expression, BinaryExpression> groupOperatorFactoryMethod, Func<Expression, Expression, BinaryExpression> lastGroupOperatorFactoryMethod, Expression nonDigitGroupAccessor, Expression digitGroupAccessor, VersionGroup versionGroup)
        {
            var compareToMethodInfo = typeof(string).GetMethod("CompareTo", new Type[] { typeof(string) });
            var nonDigitCheckCriteria = Expression.Call(nonDigitGroupAccessor, compareToMethodInfo, Expression.Constant(versionGroup.NonDigitGroup));

            // Strict on the text part wins outright; otherwise the text must be at least tied and
            // the number must win strictly. With request ("b", 2): ("c", 0) passes, ("b", 3)
            // passes, ("b", 2) fails.
            return Expression.OrElse(
                lastGroupOperatorFactoryMethod(nonDigitCheckCriteria, Expression.Constant(0)),
                Expression.AndAlso(
                    groupOperatorFactoryMethod(nonDigitCheckCriteria, Expression.Constant(0)),
                    lastGroupOperatorFactoryMethod(digitGroupAccessor, Expression.Constant(versionGroup.DigitGroup))
                    )
            );
        }

        /// <summary>
        /// Builds an expression based on the passed parameters. The final expression structure will be as follows:
        /// (packageNonDigitGroup > 0 || (packageNonDigitGroup >= 0 && packageDigitGroup >= versionGroup.DigitGroup)
        /// </summary>
        /// <param name="groupOperatorFactoryMethod">Expression for performing version group comparison - ex.: packageDigitGroup >= versionGroup.DigitGroup.</param>
        /// <param name="lastGroupOperatorFactoryMethod">Expression for performing strict version group comparison - ex.: packageNonDigitGroup > 0.</param>
        /// <param name="nonDigitGroupAccessor">Strongly-type expression which represents the package version non-digit group.</param>
        /// <param name="digitGroupAccessor">Strongly-type expression which represents the package version digit group.</param>
        /// <param name="versionGroup">User-requested version group.</param>
        private Expression BuildOrEqualsCurrentStepGroupComparisonExpression(Func<Expression, Expression, BinaryExpression> groupOperatorFactoryMethod, Func<Expression, Expression, BinaryExpression> lastGroupOperatorFactoryMethod, Expression nonDigitGroupAccessor, Expression digitGroupAccessor, VersionGroup versionGroup)
        {
            var compareToMethodInfo = typeof(string).GetMethod("CompareTo", new Type[] { typeof(string) });
            var nonDigitCheckCriteria = Expression.Call(nonDigitGroupAccessor, compareToMethodInfo, Expression.Constant(versionGroup.NonDigitGroup));

            // As the strict variant, but the digit check is inclusive, so an exact tie on this
            // group also passes; ("b", 2) against ("b", 2) passes.
            return Expression.OrElse(
                lastGroupOperatorFactoryMethod(nonDigitCheckCriteria, Expression.Constant(0)),
                Expression.AndAlso(
                    groupOperatorFactoryMethod(nonDigitCheckCriteria, Expression.Constant(0)),
                    groupOperatorFactoryMethod(digitGroupAccessor, Expression.Constant(versionGroup.DigitGroup))
                    )
            );
        }

        /// <summary>
        /// Builds expression for comparison of a specific version group. Ex.: packageNonDigitGroup >= 0 && packageDigitGroup >= 12
        /// </summary>
        /// <param name="groupOperatorFactoryMethod">Expression for performing version group comparison for non-last group - ex.: packageDigitGroup >= versionGroup.DigitGroup.</param>
        /// <param name="nonDigitGroupAccessor">Strongly-type expression which represents the package version non-digit group.</param>
        /// <param name="digitGroupAccessor">Strongly-type expression which represents the package version digit group.</param>
        /// <param name="versionGroup">User-requested version group.</param>
        private Expression BuildAndAlsoComparisonForGroup(Func<Expression, Expression, BinaryExpression> groupOperatorFactoryMethod, Expression nonDigitGroupAccessor, Expression digitGroupAccessor, VersionGroup versionGroup)
        {
            var compareToMethodInfo = typeof(string).GetMethod("CompareTo", new Type[] { typeof(string) });
            var nonDigitCheckCriteria = Expression.Call(nonDigitGroupAccessor, compareToMethodInfo, Expression.Constant(versionGroup.NonDigitGroup));

            // Both the text comparison result against 0 and the digit value use the same operator;
            // with >= and request ("", 12) a stored ("", 12) or ("", 15) passes.
            return Expression.AndAlso(
                groupOperatorFactoryMethod(nonDigitCheckCriteria, Expression.Constant(0)),
                groupOperatorFactoryMethod(digitGroupAccessor, Expression.Constant(versionGroup.DigitGroup))
            );
        }

        private Expression ChainExpressionsWithAndAlso(List<Expression> expressions)
        {
            // Seeding with true keeps an empty list valid and makes it match everything.
            return expressions.Aggregate(Expression.Constant(true) as Expression, (accumulator, expression) => Expression.AndAlso(accumulator, expression));
        }

        private Expression ChainExpressionsWithOrElse(List<Expression> expressions)
        {
            // Seeding with false makes an empty list match nothing; with no requested groups,
            // NotEqual and the ordered comparisons never match.
            return expressions.Aggregate(Expression.Constant(false) as Expression, (accumulator, expression) => Expression.OrElse(accumulator, expression));
        }
    }
}
