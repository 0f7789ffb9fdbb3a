using System;

namespace Lyricify_for_Spotify.Helpers.General
{
    public static class StringHelper
    {
        /// <summary>
        /// The date in the current culture's short (or long) date form, followed by the time to the minute or second when
        /// <paramref name="showTime"/> is set and <paramref name="precision"/> is "minute" or "second". UTC times are shown
        /// in local time when <paramref name="toLocalTime"/> is set.
        /// </summary>
        public static string ToDateString(this DateTime time, bool showTime, bool toLocalTime, string precision, bool shortDate)
        {
            if (toLocalTime && time.Kind == DateTimeKind.Utc) time = time.ToLocalTime();
            var date = time.ToString(shortDate ? "d" : "D");
            if (!showTime || precision == "day") return date;
            return date + " " + time.ToString(precision == "second" ? "T" : "t");
        }
    }
}
