/*
 * Immutable login details for reaching a minion. Instances are built only through two factories,
 * each of which fills either the IP address or the hostname and leaves the other null. Equality
 * and hashing use the resolved Address with username and password, so one instance built from a
 * hostname and one built from an IP are equal only if those two address strings match. ToString
 * returns only Address, which keeps the password out of logs.
 */
using System;
using System.Collections.Generic;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Minion
{
    public class MinionCredentials : IEquatable<MinionCredentials>
    {
        public static MinionCredentials CreateFromHostname(string hostname, string username, string password)
        {
            return new MinionCredentials(null, hostname, username, password);
        }

        public static MinionCredentials CreateFromIpAddress(string ipAddress, string username, string password)
        {
            return new MinionCredentials(ipAddress, null, username, password);
        }

        private MinionCredentials(string ipAddress, string hostname, string username, string password)
        {
            IpAddress = ipAddress;
            Hostname = hostname;
            Username = username;
            Password = password;
        }

        /// <summary>
        /// Prefers IpAddress and falls back to Hostname when IpAddress is null or empty; because
        /// the factories null one of the two, this returns whichever was supplied.
        /// </summary>
        public string Address => string.IsNullOrEmpty(IpAddress) ? Hostname : IpAddress;

        public string Hostname { get; }

        public string IpAddress { get; }

        public string Password { get; }

        public string Username { get; }

        public bool Equals(MinionCredentials other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Hostname and IpAddress are not compared on their own, only the resolved Address, so
            // the unused one never affects equality.
            return EqualityComparer<string>.Default.Equals(Address, other.Address) && EqualityComparer<string>.Default.Equals(Password, other.Password) && EqualityComparer<string>.Default.Equals(Username, other.Username);
        }

        public override bool Equals(object obj)
        {
            if (obj is null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            // Requires the exact same runtime type, so an instance of a derived type never equals
            // a base-type instance through this overload.
            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals((MinionCredentials)obj);
        }

        public override int GetHashCode()
        {
            // Hashes the same three fields that Equals compares, multiplying by 397 and XOR-ing at
            // each step; the default comparer hashes a null string to 0, so a null Username or
            // Password does not throw.
            var hashCode = EqualityComparer<string>.Default.GetHashCode(Address);
            hashCode = (hashCode * 397) ^ EqualityComparer<string>.Default.GetHashCode(Username);
            hashCode = (hashCode * 397) ^ EqualityComparer<string>.Default.GetHashCode(Password);
            return hashCode;
        }

        /// <summary>
        /// Used for logging and debugging. NO PASSWORD is included.
        /// </summary>
        /// <returns></returns>
        public override string ToString()
        {
            return Address;
        }
    }
}
