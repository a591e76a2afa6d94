// Stand-in for the outside authorization library (NationalInstruments.SystemLink.Auth): policies
// made of statements, and their evaluation for actions, resources and workspaces.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using NationalInstruments.Skyline.DataStore.Expressions;

namespace NationalInstruments.SystemLink.Auth
{
    /// <summary>
    /// Grants its actions on its resources in one workspace; "*" stands for any resource or
    /// workspace, and an action ending in "*" for every action it prefixes.
    /// </summary>
    public class AuthStatement
    {
        public AuthStatement(IEnumerable<string> actions, IEnumerable<string> resources, string workspace)
        {
            Actions = actions.ToList();
            Resource = resources.ToList();
            Workspace = workspace;
        }

        public IReadOnlyList<string> Actions { get; }

        public IReadOnlyList<string> Resource { get; }

        public string Workspace { get; }

        public bool Grants(string action)
        {
            return Actions.Any(granted => granted == action || (granted.EndsWith("*", StringComparison.Ordinal)
                && action.StartsWith(granted.Substring(0, granted.Length - 1), StringComparison.Ordinal)));
        }

        public bool Covers(ResourceId resource)
        {
            return (Resource.Contains("*") || Resource.Contains(resource.Resource))
                && (Workspace == "*" || Workspace == resource.Workspace);
        }
    }

    public class AuthPolicy
    {
        public AuthPolicy(IEnumerable<AuthStatement> statements)
        {
            Statements = statements.ToList();
        }

        public IReadOnlyList<AuthStatement> Statements { get; }
    }

    public class ResourceId
    {
        public ResourceId(string resource, string workspace)
        {
            Resource = resource;
            Workspace = workspace;
        }

        public string Resource { get; }

        public string Workspace { get; }
    }

    /// <summary>
    /// The statements of some policies that grant one action.
    /// </summary>
    public class ResourcePattern
    {
        public ResourcePattern(IEnumerable<AuthStatement> statements)
        {
            Statements = statements.ToList();
        }

        public IReadOnlyList<AuthStatement> Statements { get; }
    }

    public static class PolicyEvaluator
    {
        public static bool HasAction(string action, IEnumerable<AuthPolicy> policies)
        {
            return GetResourcePattern(action, policies).Statements.Any();
        }

        public static bool IsAllowed(ResourceId resource, string action, IEnumerable<AuthPolicy> policies)
        {
            return GetResourcePattern(action, policies).Statements.Any(statement => statement.Covers(resource));
        }

        public static ResourcePattern GetResourcePattern(string action, IEnumerable<AuthPolicy> policies)
        {
            return new ResourcePattern((policies ?? Enumerable.Empty<AuthPolicy>())
                .SelectMany(policy => policy.Statements)
                .Where(statement => statement.Grants(action)));
        }

        /// <summary>
        /// True for the entries whose resource id and workspace some statement of the pattern
        /// covers; false for all when the pattern has no statement.
        /// </summary>
        public static Expression<Func<T, bool>> ToLambda<T>(Expression<Func<T, string>> resource, Expression<Func<T, string>> workspace, ResourcePattern pattern)
        {
            var parameter = resource.Parameters[0];
            var workspaceBody = ParameterRebinder.ReplaceParameters(
                new Dictionary<ParameterExpression, ParameterExpression> { { workspace.Parameters[0], parameter } }, workspace.Body);
            var contains = typeof(Enumerable).GetMethods().Single(m => m.Name == nameof(Enumerable.Contains) && m.GetParameters().Length == 2)
                .MakeGenericMethod(typeof(string));

            Expression body = Expression.Constant(false);
            foreach (var statement in pattern.Statements)
            {
                Expression covers = Expression.Constant(true);
                if (!statement.Resource.Contains("*"))
                {
                    covers = Expression.Call(contains, Expression.Constant(statement.Resource, typeof(IEnumerable<string>)), resource.Body);
                }

                if (statement.Workspace != "*")
                {
                    covers = Expression.AndAlso(covers, Expression.Equal(workspaceBody, Expression.Constant(statement.Workspace)));
                }

                body = Expression.OrElse(body, covers);
            }

            return Expression.Lambda<Func<T, bool>>(body, parameter);
        }
    }
}
