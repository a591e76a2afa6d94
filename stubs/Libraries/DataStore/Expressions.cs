// Stand-in for the outside data-store library's expression helpers
// (NationalInstruments.Skyline.DataStore.Expressions); text filters are handed on to
// System.Linq.Dynamic.Core.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Dynamic.Core;
using System.Linq.Expressions;

namespace NationalInstruments.Skyline.DataStore.Expressions
{
    public static class PredicateBuilder
    {
        /// <summary>
        /// Both predicates over the first one's parameter, joined with AndAlso.
        /// </summary>
        public static Expression<Func<T, bool>> And<T>(this Expression<Func<T, bool>> first, Expression<Func<T, bool>> second)
        {
            var map = new Dictionary<ParameterExpression, ParameterExpression> { { second.Parameters[0], first.Parameters[0] } };
            var secondBody = ParameterRebinder.ReplaceParameters(map, second.Body);
            return Expression.Lambda<Func<T, bool>>(Expression.AndAlso(first.Body, secondBody), first.Parameters);
        }
    }

    public class ParameterRebinder : ExpressionVisitor
    {
        private readonly Dictionary<ParameterExpression, ParameterExpression> _map;

        public ParameterRebinder(Dictionary<ParameterExpression, ParameterExpression> map)
        {
            _map = map ?? new Dictionary<ParameterExpression, ParameterExpression>();
        }

        public static Expression ReplaceParameters(Dictionary<ParameterExpression, ParameterExpression> map, Expression expression)
        {
            return new ParameterRebinder(map).Visit(expression);
        }

        protected override Expression VisitParameter(ParameterExpression node)
        {
            return _map.TryGetValue(node, out var replacement) ? replacement : node;
        }
    }

    public static class FilterExpressionParser
    {
        public static Expression<Func<T, TResult>> Parse<T, TResult>(string expression)
        {
            return DynamicExpressionParser.ParseLambda<T, TResult>(ParsingConfig.Default, true, expression);
        }

        public static LambdaExpression Parse(Type itType, Type resultType, string expression)
        {
            return DynamicExpressionParser.ParseLambda(ParsingConfig.Default, true, itType, resultType, expression);
        }
    }

    /// <summary>
    /// Turns d.Keys.Contains(k) into d.ContainsKey(k) for dictionaries of the given types.
    /// </summary>
    public class DictionaryKeysContainsExpressionReplacer<TKey, TValue> : ExpressionVisitor
    {
        public Expression Modify(Expression expression) => Visit(expression);

        protected override Expression VisitMethodCall(MethodCallExpression node)
        {
            // Either d.Keys.Contains(k) or Enumerable.Contains(d.Keys, k).
            var keys = node.Method.Name == nameof(Enumerable.Contains) ? (node.Object ?? node.Arguments[0]) as MemberExpression : null;
            if (keys != null && keys.Member.Name == nameof(IDictionary<TKey, TValue>.Keys)
                && typeof(IDictionary<TKey, TValue>).IsAssignableFrom(keys.Expression.Type))
            {
                var containsKey = typeof(IDictionary<TKey, TValue>).GetMethod(nameof(IDictionary<TKey, TValue>.ContainsKey));
                return Expression.Call(Expression.Convert(Visit(keys.Expression), typeof(IDictionary<TKey, TValue>)), containsKey, Visit(node.Arguments.Last()));
            }

            return base.VisitMethodCall(node);
        }
    }
}
