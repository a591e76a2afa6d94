// Stand-in for the outside authorization library (NationalInstruments.SystemLink.Auth): which
// resources may read which members, applied to query filters and projections.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using NationalInstruments.Skyline.DataStore.Expressions;

namespace NationalInstruments.SystemLink.Auth
{
    /// <summary>
    /// Per member of T, the ids of the resources allowed to read it; members not configured share
    /// one list.
    /// </summary>
    public class ResourcesByMemberAccessRights<T>
    {
        private readonly Dictionary<string, List<string>> _resourcesByMember = new Dictionary<string, List<string>>();
        private List<string> _resourcesForNotConfiguredMembers = new List<string>();

        public List<string> ResourcesThatCanAccessAtLeastOneMember { get; set; } = new List<string>();

        public void SetResourcesThatCanAccessMember<TMember>(Expression<Func<T, TMember>> member, IEnumerable<string> resources)
        {
            var body = member.Body is UnaryExpression convert ? convert.Operand : member.Body;
            _resourcesByMember[((MemberExpression)body).Member.Name] = resources.ToList();
        }

        public void SetResourcesThatCanAccessNotConfiguredMembers(IEnumerable<string> resources)
        {
            _resourcesForNotConfiguredMembers = resources.ToList();
        }

        public List<string> GetResourcesThatCanAccessMember(string memberName)
        {
            return _resourcesByMember.TryGetValue(memberName, out var resources) ? resources : _resourcesForNotConfiguredMembers;
        }

        /// <summary>
        /// The names of the members of the entry that an expression over it reads.
        /// </summary>
        internal static ISet<string> MembersRead(Expression expression, ParameterExpression entry)
        {
            var finder = new MemberFinder(entry);
            finder.Visit(expression);
            return finder.Members;
        }

        private class MemberFinder : ExpressionVisitor
        {
            private readonly ParameterExpression _entry;

            public MemberFinder(ParameterExpression entry)
            {
                _entry = entry;
            }

            public ISet<string> Members { get; } = new HashSet<string>();

            protected override Expression VisitMember(MemberExpression node)
            {
                if (node.Expression == _entry)
                {
                    Members.Add(node.Member.Name);
                }

                return base.VisitMember(node);
            }
        }
    }

    public static class QueryFilterPolicyChecksInserter
    {
        /// <summary>
        /// Each condition of the filter that reads members of the entry is made to hold only for
        /// entries whose id is allowed to read every one of those members.
        /// </summary>
        public static LambdaExpression InsertPolicyChecksInFilter<T>(LambdaExpression filter, ResourcesByMemberAccessRights<T> accessRights, Expression<Func<T, string>> resourceId)
        {
            var entry = filter.Parameters[0];
            var id = ParameterRebinder.ReplaceParameters(
                new Dictionary<ParameterExpression, ParameterExpression> { { resourceId.Parameters[0], entry } }, resourceId.Body);
            return Expression.Lambda(new ChecksInserter<T>(entry, id, accessRights).Visit(filter.Body), filter.Parameters);
        }

        private class ChecksInserter<T> : ExpressionVisitor
        {
            private static readonly MethodInfo ContainsMethod = typeof(List<string>).GetMethod(nameof(List<string>.Contains));
            private readonly ParameterExpression _entry;
            private readonly Expression _id;
            private readonly ResourcesByMemberAccessRights<T> _accessRights;

            public ChecksInserter(ParameterExpression entry, Expression id, ResourcesByMemberAccessRights<T> accessRights)
            {
                _entry = entry;
                _id = id;
                _accessRights = accessRights;
            }

            public override Expression Visit(Expression node)
            {
                if (node == null || node.Type != typeof(bool) || node.NodeType == ExpressionType.AndAlso || node.NodeType == ExpressionType.OrElse
                    || node.NodeType == ExpressionType.Not || node.NodeType == ExpressionType.Conditional)
                {
                    return base.Visit(node);
                }

                var members = ResourcesByMemberAccessRights<T>.MembersRead(node, _entry);
                return members.Aggregate(node, (checkedNode, member) => Expression.AndAlso(
                    Expression.Call(Expression.Constant(_accessRights.GetResourcesThatCanAccessMember(member)), ContainsMethod, _id),
                    checkedNode));
            }
        }
    }

    /// <summary>
    /// Collects, for each property of a projection, the ids of the resources allowed to read all
    /// the members of the entry that the property is computed from.
    /// </summary>
    public class QueryProjectionPolicyVisitor<T>
    {
        private readonly ResourcesByMemberAccessRights<T> _accessRights;

        public QueryProjectionPolicyVisitor(ResourcesByMemberAccessRights<T> accessRights)
        {
            _accessRights = accessRights;
        }

        public IDictionary<string, ISet<string>> Checks { get; } = new Dictionary<string, ISet<string>>();

        public LambdaExpression Execute(LambdaExpression projection)
        {
            var entry = projection.Parameters[0];
            foreach (var (property, value) in ProjectedProperties(projection.Body))
            {
                var members = ResourcesByMemberAccessRights<T>.MembersRead(value, entry);
                if (members.Any())
                {
                    Checks[property] = members
                        .Select(member => (IEnumerable<string>)_accessRights.GetResourcesThatCanAccessMember(member))
                        .Aggregate((allowed, next) => allowed.Intersect(next))
                        .ToHashSet();
                }
            }

            return projection;
        }

        private static IEnumerable<(string Property, Expression Value)> ProjectedProperties(Expression body)
        {
            switch (body)
            {
                case MemberInitExpression init:
                    return ProjectedProperties(init.NewExpression)
                        .Concat(init.Bindings.OfType<MemberAssignment>().Select(binding => (binding.Member.Name, binding.Expression)));
                case NewExpression create when create.Members != null:
                    return create.Members.Zip(create.Arguments, (member, value) => (member.Name, value));
                case NewExpression create when create.Constructor != null:
                    return create.Constructor.GetParameters().Zip(create.Arguments, (parameter, value) => (parameter.Name, value));
                default:
                    return Enumerable.Empty<(string, Expression)>();
            }
        }
    }
}
