/*
 * Tests the screen-time rules against the real clock: a daily limit, an allowed window of hours
 * that may wrap past midnight, extra time that lifts both, and a count that restarts each day.
 * Each test starts with fresh settings, screen time on and today's count cleared.
 */
using System.Globalization;
using System.Text.Json;
using Thirai.Services;
using Xunit;

namespace Thirai.Tests;

public class ScreenTimeTests
{
    public ScreenTimeTests()
    {
        TestSetup.FreshSettings();
        App.Settings.ScreenTimeEnabled = true;
        ScreenTime.ResetToday();
    }

    /// <summary>"HH:mm" that many hours from now, around the clock.</summary>
    private static string Clock(int hoursFromNow) =>
        DateTime.Now.AddHours(hoursFromNow).ToString("HH:mm", CultureInfo.InvariantCulture);

    [Fact]
    public void DailyLimitBlocksOnceReached()
    {
        App.Settings.DailyLimitMinutes = 30;
        ScreenTime.AddWatched(TimeSpan.FromMinutes(29));
        Assert.Null(ScreenTime.Blocked());
        // 29 of 30 minutes leaves exactly one; adding that minute reaches the limit, and reaching
        // it, not passing it, blocks.
        Assert.Equal(TimeSpan.FromMinutes(1), ScreenTime.Remaining);

        ScreenTime.AddWatched(TimeSpan.FromMinutes(1));
        Assert.Equal(TimeUpReason.DailyLimit, ScreenTime.Blocked());
    }

    [Fact]
    public void AllowedHoursBlockOutsideTheWindow()
    {
        (App.Settings.AllowedFrom, App.Settings.AllowedUntil) = (Clock(-1), Clock(1));
        // With now at 10:00, the window 09:00–11:00 is open, while 11:00–12:00 is not open yet.
        Assert.Null(ScreenTime.Blocked());

        (App.Settings.AllowedFrom, App.Settings.AllowedUntil) = (Clock(1), Clock(2));
        Assert.Equal(TimeUpReason.OutsideHours, ScreenTime.Blocked());
    }

    [Fact]
    public void WindowPastMidnightAllowsBothEnds()
    {
        // From an hour ago round the clock to two hours ago: open now, shut in the hour before.
        (App.Settings.AllowedFrom, App.Settings.AllowedUntil) = (Clock(-1), Clock(-2));
        Assert.Null(ScreenTime.Blocked());

        (App.Settings.AllowedFrom, App.Settings.AllowedUntil) = (Clock(1), Clock(-1));
        // With now at 10:00, the window 11:00–09:00 wraps past midnight but leaves out 10:00, so
        // it blocks.
        Assert.Equal(TimeUpReason.OutsideHours, ScreenTime.Blocked());
    }

    [Fact]
    public void ExtraTimeLiftsBothLimits()
    {
        App.Settings.DailyLimitMinutes = 30;
        ScreenTime.AddWatched(TimeSpan.FromHours(1));
        (App.Settings.AllowedFrom, App.Settings.AllowedUntil) = (Clock(1), Clock(2));
        Assert.NotNull(ScreenTime.Blocked());

        ScreenTime.GrantExtra(TimeSpan.FromMinutes(10));

        Assert.Null(ScreenTime.Blocked());
        // Ten extra minutes override both the spent limit and the closed window; the range allows
        // Remaining to fall a little below ten.
        Assert.InRange(ScreenTime.Remaining!.Value, TimeSpan.FromMinutes(9), TimeSpan.FromMinutes(10));
    }

    [Fact]
    public void NewDayStartsAtZero()
    {
        var yesterday = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        File.WriteAllText(Path.Combine(SettingsStore.Folder, "screentime.json"),
            JsonSerializer.Serialize(new { WatchedSeconds = 7200.0, Date = yesterday }));
        // As after a restart: the count is read from the file again.
        typeof(ScreenTime).GetField("_usage", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!
            .SetValue(null, null);

        // The stored date is yesterday's, so the 7200 seconds are not counted and today starts at
        // zero.
        Assert.Equal(TimeSpan.Zero, ScreenTime.WatchedToday);
    }

    [Fact]
    public void ParseTimeTakesClockTimesOnly()
    {
        // Surrounding spaces and a one-digit hour are accepted; an hour past 23 or text that is
        // not a time gives null.
        Assert.Equal(new TimeSpan(8, 30, 0), ScreenTime.ParseTime(" 8:30 "));
        Assert.Null(ScreenTime.ParseTime("25:00"));
        Assert.Null(ScreenTime.ParseTime("soon"));
    }
}
