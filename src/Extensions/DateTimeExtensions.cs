using System;

namespace NationalInstruments.SystemsManagementService.Infrastructure.Extensions
{
    /// <summary>
    /// Helpful extensions for DateTime structures
    /// </summary>
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Allows users to truncate extra digits from the DateTime structure. Extra digits refers to any precision lower than the specified timespan.
        /// </summary>
        /// <param name="dateTime">The current Date Time to be truncated.</param>
        /// <param name="timeSpan">The specification of precision wanted for the DateTime.</param>
        /// <returns>The new DateTime for use in comparison</returns>
        public static DateTime Truncate(this DateTime dateTime, TimeSpan timeSpan)
        {
            // A zero span would cause a division by zero in the modulo below.
            if (timeSpan == TimeSpan.Zero)
            {
                return dateTime;
            }

            // The extremes are kept unchanged so that sentinel values still compare equal to
            // themselves.
            if (dateTime == DateTime.MinValue || dateTime == DateTime.MaxValue)
            {
                return dateTime;
            }

            // Drops the remainder of ticks. For example, 10:15:42.7 truncated to one second gives
            // 10:15:42. DateTime.Kind is kept.
            return dateTime.AddTicks(-(dateTime.Ticks % timeSpan.Ticks));
        }
    }
}
