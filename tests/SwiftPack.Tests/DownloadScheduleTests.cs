/*
 * Checks DownloadSchedule.IsDue for the Daily, Weekly, Monthly, Yearly and Hours frequencies. Each
 * entry is scheduled at 10:00, and the expected result is traced from the latest scheduled time
 * against the last run.
 */
using SwiftPack.Views;
using Xunit;

namespace SwiftPack.Tests;

public class DownloadScheduleTests
{
    private static bool Due(string frequency, string now, string? lastRun, string days = "", string date = "",
        string month = "", string occurrence = "", string hour = "", string auto = "Yes")
        => DownloadSchedule.IsDue(new DownloadSourceEntry
        {
            AutoDownloadSource = auto, DownloadFrequency = frequency, DownloadScheduleTime = "10:00",
            DownloadScheduleDays = days, DownloadScheduleDate = date, DownloadScheduleMonth = month,
            DownloadOccurrence = occurrence, DownloadScheduleHour = hour,
        }, DateTime.Parse(now), lastRun == null ? null : DateTime.Parse(lastRun));

    [Fact]
    public void AnEntryIsDueOnceItsLatestScheduledTimeIsAfterItsLastRun()
    {
        // An entry with AutoDownloadSource "No" is not due, even though it has never run.
        Assert.False(Due("Daily", "2026-12-16 11:00", null, auto: "No"));
        Assert.True(Due("Daily", "2026-12-16 11:00", null));
        // At 09:59 the latest slot is still 15 Dec 10:00, which equals the last run, so the entry
        // is not due; at 10:00 a new slot opens.
        Assert.False(Due("Daily", "2026-12-16 09:59", "2026-12-15 10:00"));
        Assert.True(Due("Daily", "2026-12-16 10:00", "2026-12-15 10:00"));
        // Twenty minutes after running today, the latest slot is the run itself.
        Assert.False(Due("Daily", "2026-12-16 10:20", "2026-12-16 10:00"));

        // 16 December 2026 is the third Wednesday of the month.
        Assert.True(Due("Weekly", "2026-12-16 10:01", "2026-12-09 10:00", days: "Wednesday", occurrence: "Every Week"));
        // 15 Dec is a Tuesday, so the latest Wednesday is 9 Dec, which has already run.
        Assert.False(Due("Weekly", "2026-12-15 10:01", "2026-12-09 10:00", days: "Wednesday"));
        // The second Wednesday was 9 Dec, already run; the third (16 Dec) does not match.
        Assert.False(Due("Weekly", "2026-12-16 10:01", "2026-12-09 10:00", days: "Wednesday", occurrence: "Second"));

        // Day 31 falls on the last day of a shorter month; other months are left out.
        Assert.True(Due("Monthly", "2026-11-30 10:00", "2026-10-31 10:00", date: "31"));
        // November is not listed, so the latest slot stays 31 Oct.
        Assert.False(Due("Monthly", "2026-11-30 10:00", "2026-10-31 10:00", date: "31", month: "October, December"));
        Assert.True(Due("Yearly", "2027-03-01 10:00", "2026-03-01 10:00", date: "1", month: "March"));
        // 1 March 2027 has not arrived yet.
        Assert.False(Due("Yearly", "2027-02-28 10:00", "2026-03-01 10:00", date: "1", month: "March"));

        // With a 6-hour interval from 10:00, the next slot is 16:00.
        Assert.False(Due("Hours", "2026-12-16 15:59", "2026-12-16 10:00", hour: "6"));
        Assert.True(Due("Hours", "2026-12-16 16:00", "2026-12-16 10:00", hour: "6"));
    }
}
