using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace Thirai.Services;

/// <summary>
/// Looks for a newer Thirai in the update feed, and downloads and starts its installer, which
/// replaces Thirai and opens it again. While the video engine is missing, any version in the feed
/// is offered, since reinstalling repairs it.
/// </summary>
public static class Updater
{
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };
    private static readonly JsonSerializerOptions Json = new() { PropertyNameCaseInsensitive = true };

    /// <summary>How long "Not now" puts a version off.</summary>
    private static readonly TimeSpan NotNowFor = TimeSpan.FromDays(7);

    private static string? _installerUrl;

    /// <summary>The feed: the newest version and its installer's address (relative to the feed's own, or whole).</summary>
    private sealed record Feed(string? Version, string? Url);

    public static string Current => About.Version;

    /// <summary>The version that can be installed, or null.</summary>
    public static string? Available { get; private set; }

    /// <summary>Reinstalling repairs the missing video engine.</summary>
    public static bool IsRepair => App.VideoEngineBroken;

    /// <summary>What the last check or install said; empty before the first.</summary>
    public static string Status { get; private set; } = "";

    public static event Action? StatusChanged;

    /// <summary>An update to offer that has not been put off; a repair is never put off.</summary>
    public static bool ShowBanner =>
        Available is not null &&
        (IsRepair || App.Settings.UpdateNotNowVersion != Available || !(App.Settings.UpdateNotNowUntil > DateTime.Now));

    /// <summary>The feed's address: THIRAI_UPDATE_URL when set, else Thirai's own.</summary>
    private static string FeedUrl =>
        Environment.GetEnvironmentVariable("THIRAI_UPDATE_URL") is { Length: > 0 } url ? url : About.UpdateFeedUrl;

    /// <summary>Puts this version off for a few days; the choice is saved with the settings.</summary>
    public static void NotNow()
    {
        App.Settings.UpdateNotNowVersion = Available;
        App.Settings.UpdateNotNowUntil = DateTime.Now + NotNowFor;
        App.Store.Save();
        Log.Info($"Update: version {Available} put off");
        StatusChanged?.Invoke();
    }

    public static async Task CheckAsync()
    {
        SetStatus("Looking for a new version…");
        try
        {
            var feedUrl = FeedUrl;
            var feed = await Http.GetFromJsonAsync<Feed>(feedUrl, Json);
            if (feed?.Version is not { } version || feed.Url is null)
                throw new InvalidDataException("The update feed names no version or installer.");

            var offered = IsRepair || Version.Parse(version) > Version.Parse(Current);
            Available = offered ? version : null;
            _installerUrl = offered ? new Uri(new Uri(feedUrl), feed.Url).AbsoluteUri : null;
            Log.Info($"Update: the feed offers version {version}");
            SetStatus(!offered ? $"Thirai is up to date (version {Current})."
                : IsRepair ? $"Version {version} can repair Thirai."
                : $"Version {version} is available.");
        }
        catch (Exception ex)
        {
            Log.Error("Update check failed", ex);
            SetStatus("Couldn't look for a new version right now. Please try again later.");
        }
    }

    /// <summary>
    /// Downloads the installer, reporting progress 0..1, and starts it. Null once the installer is
    /// running; otherwise the sentence to show.
    /// </summary>
    public static async Task<string?> InstallAsync(IProgress<double> progress, CancellationToken cancel)
    {
        if (_installerUrl is not { } url) return "There is no new version to install.";
        try
        {
            var file = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(url).LocalPath));
            using (var response = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancel))
            {
                response.EnsureSuccessStatusCode();
                var total = response.Content.Headers.ContentLength;
                await using var source = await response.Content.ReadAsStreamAsync(cancel);
                await using var target = File.Create(file);
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer, cancel)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read), cancel);
                    done += read;
                    if (total > 0) progress.Report((double)done / total.Value);
                }
            }
            progress.Report(1);

            // A cancel that comes after the download still starts nothing.
            cancel.ThrowIfCancellationRequested();
            Log.Info($"Update: starting the installer for version {Available}");
            Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
            return null;
        }
        catch (OperationCanceledException) when (cancel.IsCancellationRequested)
        {
            Log.Info("Update: cancelled");
            return "The update was stopped. Thirai stays as it is.";
        }
        catch (Exception ex)
        {
            Log.Error("Update failed", ex);
            return "The new version couldn't be downloaded or started. Please try again later.";
        }
    }

    private static void SetStatus(string status)
    {
        Status = status;
        StatusChanged?.Invoke();
    }
}
