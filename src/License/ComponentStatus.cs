using System;

namespace NationalInstruments.SystemsManagementService.Infrastructure.License
{
    /// <summary>
    /// Status of a component checkout.
    /// </summary>
    public class ComponentStatus
    {
        /// <summary>
        /// Name of the component.
        /// </summary>
        public string Name { get; }

        /// <summary>
        /// Version of the component.
        /// </summary>
        public string Version { get; }

        /// <summary>
        /// License status for the component.  A licensable component
        /// that has no other checkouts will have the status set to <see cref="LicenseStatus.Available"/>. If a component has already been
        /// checked-out then the status will be <see cref="LicenseStatus.InUse"/>.
        /// </summary>
        public LicenseStatus Status { get; }

        /// <summary>
        /// When combined with the status of the <see cref="LicenseStatus.Expiring"/> indicates the number
        /// of days left before the license expires.
        /// </summary>
        public int RemainingDays { get; }

        /// <summary>
        /// Whether the component was checked-out by the server.
        /// </summary>
        public bool IsServerCheckout { get; }

        /// <summary>
        /// Initializes an instance of <see cref="ComponentStatus"/>.
        /// </summary>
        /// <param name="name">Name of the component.</param>
        /// <param name="version">Version of the component.</param>
        /// <param name="status">License status for the component.  A licensable component
        /// that has no other checkouts will have the status set to <see cref="LicenseStatus.Available"/>. If a component has already been
        /// checked-out then the status will be <see cref="LicenseStatus.InUse"/>.</param>
        /// <param name="remainingDays">When combined with the status of the <see cref="LicenseStatus.Expiring"/> indicates the number
        /// of days left before the license expires.</param>
        /// <param name="isServerCheckout">Whether the component was checked-out by the server.</param>
        public ComponentStatus(string name, string version, LicenseStatus status, int remainingDays, Boolean isServerCheckout)
        {
            // Both an empty string and null raise ArgumentNullException, so a component status
            // always has a non-empty name and version.
            if (string.IsNullOrEmpty(name))
            {
                throw new ArgumentNullException(nameof(name));
            }

            if (string.IsNullOrEmpty(version))
            {
                throw new ArgumentNullException(nameof(version));
            }

            Name = name;
            Version = version;
            // Status, remaining days and the server checkout flag are stored as given; a negative
            // or zero day count is not rejected.
            Status = status;
            RemainingDays = remainingDays;
            IsServerCheckout = isServerCheckout;
        }
    }
}
