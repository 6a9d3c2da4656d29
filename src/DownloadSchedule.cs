using System;
using System.Globalization;
using System.Linq;

namespace SwiftPack.Views
{
    /// <summary>
    /// The schedule rule of the Source Download page: which configured source is due when. Only
    /// entries with AutoDownloadSource "Yes" are scheduled. Daily, Weekly, Monthly and Yearly
    /// entries are due once the latest scheduled time at or before now is later than their last
    /// scheduled run (a missed time runs at the next check); Hours entries are due every
    /// DownloadScheduleHour hours after their last run. A source that never ran is due at once.
    /// </summary>
    public static class DownloadSchedule
    {
        public static bool IsDue(DownloadSourceEntry e, DateTime now, DateTime? lastRun)
        {
            if (!Is(e.AutoDownloadSource, "Yes")) return false;
            if (Is(e.DownloadFrequency, "Hours"))
                return int.TryParse(e.DownloadScheduleHour?.Trim(), out int hours) && hours > 0
                    && (lastRun == null || now - lastRun.Value >= TimeSpan.FromHours(hours));
            DateTime? slot = LastScheduledTime(e, now);
            return slot != null && (lastRun == null || lastRun.Value < slot.Value);
        }

        /// <summary>
        /// The latest scheduled time at or before now, or null when the entry names no valid
        /// schedule. DownloadScheduleTime is "HH:mm" (blank = midnight). Weekly: the day names in
        /// DownloadScheduleDays, every week or only the First..Fourth such day of the month
        /// (DownloadOccurrence). Monthly: day DownloadScheduleDate of the months in
        /// DownloadScheduleMonth (blank = every month). Yearly: that day of DownloadScheduleMonth,
        /// from DownloadScheduleYear on when set. A day past the month's end means its last day.
        /// </summary>
        public static DateTime? LastScheduledTime(DownloadSourceEntry e, DateTime now)
        {
            TimeSpan time = TimeSpan.Zero;
            if (!string.IsNullOrWhiteSpace(e.DownloadScheduleTime))
            {
                if (!DateTime.TryParseExact(e.DownloadScheduleTime.Trim(), new[] { "H:mm", "HH:mm" },
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)) return null;
                time = t.TimeOfDay;
            }
            // Four years and a day reach back past any yearly date, 29 February included.
            for (int back = 0; back <= 4 * 366; back++)
            {
                DateTime day = now.Date.AddDays(-back);
                if (day + time <= now && DayMatches(e, day)) return day + time;
            }
            return null;
        }

        private static bool DayMatches(DownloadSourceEntry e, DateTime day)
        {
            switch ((e.DownloadFrequency ?? "").Trim().ToLowerInvariant())
            {
                case "daily":
                    return true;
                case "weekly":
                    if (!Tokens(e.DownloadScheduleDays).Any(d => d.Length >= 3
                            && day.DayOfWeek.ToString().StartsWith(d, StringComparison.OrdinalIgnoreCase))) return false;
                    int nth = Array.FindIndex(new[] { "First", "Second", "Third", "Fourth" }, o => Is(e.DownloadOccurrence, o));
                    return nth < 0 || (day.Day - 1) / 7 == nth;
                case "monthly":
                    var months = Tokens(e.DownloadScheduleMonth).Select(Month).ToList();
                    return (months.Count == 0 || months.Contains(day.Month)) && IsDayOfMonth(e, day);
                case "yearly":
                    return Month(e.DownloadScheduleMonth?.Trim() ?? "") == day.Month && IsDayOfMonth(e, day)
                        && !(int.TryParse(e.DownloadScheduleYear?.Trim(), out int year) && day.Year < year);
                default:
                    return false;
            }
        }

        private static bool IsDayOfMonth(DownloadSourceEntry e, DateTime day)
            => int.TryParse(e.DownloadScheduleDate?.Trim(), out int date) && date > 0
               && day.Day == Math.Min(date, DateTime.DaysInMonth(day.Year, day.Month));

        /// <summary>A month as its number, or its English name or abbreviation; 0 when neither.</summary>
        private static int Month(string m)
        {
            if (int.TryParse(m, out int n)) return n;
            var names = CultureInfo.InvariantCulture.DateTimeFormat;
            for (int i = 1; i <= 12; i++)
                if (Is(m, names.GetMonthName(i)) || Is(m, names.GetAbbreviatedMonthName(i))) return i;
            return 0;
        }

        private static string[] Tokens(string? list)
            => (list ?? "").Split(new[] { ',', ';', ' ', '|' }, StringSplitOptions.RemoveEmptyEntries);

        internal static bool Is(string? value, string expected)
            => string.Equals(value?.Trim(), expected, StringComparison.OrdinalIgnoreCase);
    }
}
