using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using NationalInstruments.SystemsManagementService.Infrastructure.Extensions;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    public static class ProjectionAuthentication
    {
        /// <summary>
        /// Captures the text inside the parentheses of a "new(...)" projection. For example,
        /// "new(Name, Keywords)" captures "Name, Keywords".
        /// </summary>
        private static readonly Regex ProjectionRegex = new Regex(@"^\s*new.*[(](.*)[)]$");
        private const string TemporaryIdName = "__id__";

        /// <summary>
        /// Adds the resource id as a temporary projection property, so that each returned resource can be
        /// validated against the authorization checks.
        /// </summary>
        /// <typeparam name="T">Type to create the default projection for.</typeparam>
        /// <param name="queryProjection">Client specified projection.</param>
        /// <returns>A tuple that contains the request query projection (overridden to contain TemporaryIdName), and a bool for if all of the resource should be returned</returns>
        public static (string projection, bool returnAllResource) CreateProjection<T>(string queryProjection)
        {
            // With the captured "Name, Keywords" this gives "new(Id as __id__, Name, Keywords)".
            const string temporaryIdProjection = "new(Id as " + TemporaryIdName + ", {0})";

            // A null or empty projection is replaced by the default projection for T before
            // matching.
            if (string.IsNullOrEmpty(queryProjection))
            {
                queryProjection = QueryExtensions.CreateDefaultProjection<T>();
            }

            var match = ProjectionRegex.Match(queryProjection);
            // Stays true only when the projection is not in "new(...)" form, meaning the caller
            // asked for whole resources.
            var returnAllResource = true;

            if (match.Success)
            {
                queryProjection = match.Groups[1].Value;
                returnAllResource = false;
            }

            return (projection: string.Format(temporaryIdProjection, queryProjection), returnAllResource: returnAllResource);
        }

        /// <summary>
        /// Strips any members that are specified in the check dictionary.
        /// </summary>
        /// <param name="result">The result to strip.</param>
        /// <param name="checks">The checks that are performed on each member name, and the set of values that are
        /// allowed for the property.</param>
        /// <returns>The stripped result.</returns>
        public static IEnumerable<object> StripUnauthorizedData(IEnumerable<object> result, IDictionary<string, ISet<string>> checks)
        {
            // Property names come from the first item only, so all items are expected to share its
            // type. An empty result strips nothing.
            var firstResult = result.FirstOrDefault();
            var properties = firstResult?.GetType().GetProperties();
            foreach (var property in properties ?? Enumerable.Empty<PropertyInfo>())
            {
                // The temporary id is left alone here because every check reads it. It is cleared
                // afterwards.
                if (property.Name != TemporaryIdName)
                {
                    StripUnauthorizedProperty(result, checks, property);
                }
            }

            // This must run after the property stripping, since clearing the id first would make
            // every check fail.
            StripTemporaryId(result);

            return result;
        }

        /// <summary>
        /// Clears the temporary id that was added to the projection.
        /// </summary>
        private static void StripTemporaryId(IEnumerable<object> result)
        {
            foreach (dynamic resource in result)
            {
                resource.__id__ = null;
            }
        }

        /// <summary>
        /// Strips a given unauthorized property from each instance of a resource.
        /// </summary>
        /// <param name="result">The enumerable of resources to clear unauthorized values from.</param>
        /// <param name="checks">The members to perform checks upon.</param>
        /// <param name="property">The current property that we are stripping.</param>
        private static void StripUnauthorizedProperty(IEnumerable<object> result, IDictionary<string, ISet<string>> checks,
            PropertyInfo property)
        {
            // If we don't have a check associated with the mentioned property then exit.
            if (!checks.TryGetValue(property.Name, out var check))
            {
                return;
            }

            foreach (dynamic resource in result)
            {
                // A value is kept only when the resource's id is in the allowed set for this
                // property.
                if (!check.Contains(resource[TemporaryIdName] as string))
                {
                    var type = resource.GetType();
                    var defaultValue = GetDefaultValue(type);
                    property.SetValue(resource, defaultValue);
                }
            }
        }

        private static object GetDefaultValue(Type t)
        {
            return t.IsValueType && Nullable.GetUnderlyingType(t) == null ? Activator.CreateInstance(t) : null;
        }
    }
}
