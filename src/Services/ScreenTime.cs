using System.IO;
using System.Text.Json;
using Thirai.Models;

namespace Thirai.Services;

public enum TimeUpReason { OutsideHours, DailyLimit }

/// <summary>
/// Watching time: how much Thirai has played today, the daily limit,
/// the allowed hours, and extra time granted on top of them.
/// </summary>
public static class ScreenTime
{
    /// <summary>
    /// Read through every time, so a settings change takes effect at the next check.
    /// </summary>
    private static AppSettings S => App.Settings;

    private static string FilePath =>
        Path.Combine(SettingsStore.Folder, "screentime.json");

    /// <summary>
    /// Invariant culture keeps the stored date the same under any regional calendar, so a day
    /// change is spotted reliably.
    /// </summary>
    private static string Today =>
        DateTime.Now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    public static bool Enabled =>
        S.ScreenTimeEnabled;

    /// <summary>Watching counted today.</summary>
    public static TimeSpan WatchedToday =>
        TimeSpan.FromSeconds(Current.WatchedSeconds);

    private static bool HasExtraTime =>
        Current.ExtraUntil is { } until && until > DateTime.Now;

    /// <summary>Left of today's limit, or null when there is no limit.</summary>
    public static TimeSpan? Remaining
    {
        get
        {
            if (!Enabled || S.DailyLimitMinutes <= 0) return null;
            // While extra time runs it replaces the limit; the remaining time is what is left of
            // the grant, even past the daily limit.
            if (HasExtraTime) return Current.ExtraUntil!.Value - DateTime.Now;

            var left = TimeSpan.FromMinutes(S.DailyLimitMinutes) - WatchedToday;
            return left < TimeSpan.Zero ? TimeSpan.Zero : left;
        }
    }

    /// <summary>Why the player may not start now, or null when it may.</summary>
    public static TimeUpReason? Blocked()
    {
        // Granted extra time overrides both the allowed hours and the daily limit.
        if (!Enabled || HasExtraTime) return null;
        if (IsOutsideHours(DateTime.Now)) return TimeUpReason.OutsideHours;
        // A limit of zero or less means no daily limit; only the allowed hours apply.
        if (S.DailyLimitMinutes > 0 && WatchedToday >= TimeSpan.FromMinutes(S.DailyLimitMinutes))
            return TimeUpReason.DailyLimit;
        return null;
    }

    /// <summary>The start of the allowed hours, for the waiting screen.</summary>
    public static TimeSpan? AllowedFrom => ParseTime(S.AllowedFrom);

    /// <summary>Adds played time to today's count.</summary>
    public static void AddWatched(TimeSpan played)
    {
        if (!Enabled) return;

        var usage = Current;
        // The count builds up in memory; the file is written at most every 30 seconds, and on
        // Flush.
        usage.WatchedSeconds += played.TotalSeconds;

        // A power cut must cost seconds, not the day's limit.
        if (DateTime.Now - _lastSave > TimeSpan.FromSeconds(30)) Save();
    }

    /// <summary>Allows watching for <paramref name="time"/> from now, whatever the limits say.</summary>
    public static void GrantExtra(TimeSpan time)
    {
        // A new grant replaces any grant still running rather than adding to it.
        Current.ExtraUntil = DateTime.Now + time;
        Save();
        Log.Info($"Screen time: {time.TotalMinutes:0} extra minutes granted");
    }

    public static void ResetToday()
    {
        _usage = new Usage { Date = Today };
        Save();
        Log.Info("Screen time: today reset");
    }

    public static void Flush() => Save();

    /// <summary>Accepts "08:00" or "8:30"; null for anything else.</summary>
    public static TimeSpan? ParseTime(string? text) =>
        TimeSpan.TryParse(text?.Trim(), System.Globalization.CultureInfo.InvariantCulture,
            out var time) && time >= TimeSpan.Zero && time < TimeSpan.FromDays(1) ? time : null;

    private static bool IsOutsideHours(DateTime now)
    {
        var from = ParseTime(S.AllowedFrom);
        var until = ParseTime(S.AllowedUntil);
        // Missing, unreadable or equal times mean no allowed-hours rule.
        if (from is null || until is null || from == until) return false;

        var clock = now.TimeOfDay;
        // When from is later than until the window runs past midnight; for example 20:00 to 02:00
        // blocks 02:00 up to 20:00.
        return from < until ? clock < from || clock >= until : clock >= until && clock < from;
    }

    // --------------------------------------------------------------- storage

    private static Usage Current
    {
        get
        {
            _usage ??= Load();

            // A new day starts with nothing watched.
            if (_usage.Date != Today)
                _usage = new Usage { Date = Today, ExtraUntil = _usage.ExtraUntil };

            return _usage;
        }
    }

    private static Usage Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Usage>(File.ReadAllText(FilePath)) ?? new Usage();
        }
        catch (Exception ex)
        {
            Log.Error("Could not read screen time", ex);
        }

        return new Usage { Date = Today };
    }

    private static void Save()
    {
        // Nothing to write until the usage has been read or reset at least once.
        if (_usage is null) return;
        try
        {
            Directory.CreateDirectory(SettingsStore.Folder);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(_usage, Json));
            _lastSave = DateTime.Now;
        }
        catch (Exception ex)
        {
            Log.Error("Could not save screen time", ex);
        }
    }

    private static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    private sealed class Usage
    {
        public double WatchedSeconds { get; set; }
        public DateTime? ExtraUntil { get; set; }
        public string Date { get; set; } = "";
    }

    private static Usage? _usage;
    private static DateTime _lastSave;
}
