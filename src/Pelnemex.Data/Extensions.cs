using System;
using System.Globalization;

namespace Pelnemex.Data
{
    /// <summary>
    /// Pelnemex.Data extension methods.
    /// </summary>
    public static class PelnemexExtensions
    {
        /// <summary>
        /// Returns a string representation of the value in the dateTime argument.
        /// </summary>
        /// <param name="dateTime">The date time.</param>
        /// <returns></returns>
        public static string IsoDate(this DateTime dateTime)
        {
            // The invariant culture keeps the digits and separators fixed whatever the thread
            // culture is. Time of day is dropped.
            return dateTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns a string representation of the value in the dateTime argument.
        /// </summary>
        /// <param name="dateTime">The date time.</param>
        /// <returns></returns>
        public static string IsoTime(DateTime dateTime)
        {
            // "HH" is the 24-hour clock, so 2:05:09 PM gives "14:05:09". The date part is ignored.
            return dateTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        }
    }
}
