/*
 * Pairs a user name with a ComponentStatus as an immutable value: the constructor rejects a null
 * or empty user and a null status, and equality and hashing use exactly those two fields, so
 * instances can serve as dictionary keys or set members.
 */
using System;
using System.Collections.Generic;

namespace NationalInstruments.SystemsManagementService.Infrastructure.License
{
    /// <summary>
    /// Contains componentstatus and user
    /// </summary>
    public class UserComponentStatus
    {
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="user">user</param>
        /// <param name="componentStatus">component status</param>
        public UserComponentStatus(string user, ComponentStatus componentStatus)
        {
            if (string.IsNullOrEmpty(user))
            {
                // An empty user also throws ArgumentNullException.
                throw new ArgumentNullException(nameof(user));
            }

            if (componentStatus == null)
            {
                throw new ArgumentNullException(nameof(componentStatus));
            }

            User = user;
            ComponentStatus = componentStatus;
        }

        /// <summary>
        /// User
        /// </summary>
        public string User { get; }

        /// <summary>
        /// Component Status
        /// </summary>
        public ComponentStatus ComponentStatus { get; }

        public override bool Equals(object obj)
        {
            // ComponentStatus is compared through the default comparer, which calls its Equals, so
            // whether distinct status objects match depends on that type.
            return obj is UserComponentStatus status &&
                   User == status.User &&
                   EqualityComparer<ComponentStatus>.Default.Equals(ComponentStatus, status.ComponentStatus);
        }

        public override int GetHashCode()
        {
            int hashCode = -168677724;
            // Hashes the same two fields Equals compares, so equal instances get equal codes.
            hashCode = hashCode * -1521134295 + EqualityComparer<string>.Default.GetHashCode(User);
            hashCode = hashCode * -1521134295 + EqualityComparer<ComponentStatus>.Default.GetHashCode(ComponentStatus);
            return hashCode;
        }
    }
}
