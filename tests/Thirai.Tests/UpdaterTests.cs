/*
 * Runs a local web server that serves static files from a folder under the repository and a
 * /current.json feed offering the version already running, then drives the static Updater against
 * it. Each test points Updater at a feed through CheckAsync, which sets THIRAI_UPDATE_URL before
 * checking. Updater, App.Settings and App.VideoEngineBroken are shared static state, so
 * InitializeAsync starts from fresh settings and DisposeAsync clears the broken-engine flag.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Thirai.Services;
using Xunit;

namespace Thirai.Tests;

/// <summary>Checking, putting off and installing an update, against the update site's stand-in.</summary>
public class UpdaterTests : IAsyncLifetime
{
    private WebApplication _site = null!;
    private string _url = "";

    public async Task InitializeAsync()
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            WebRootPath = Path.Combine(TestSetup.RepoRoot(), "stubs", "UpdateSite"),
        });
        // Port 0 lets the system pick a free port, and the real address is read back once the
        // server has started.
        builder.WebHost.UseUrls("http://127.0.0.1:0");
        _site = builder.Build();
        _site.UseStaticFiles();
        // A feed that offers the version already running.
        _site.MapGet("/current.json", () => Results.Json(new { Version = Updater.Current, Url = "ThiraiSetup.exe" }));
        await _site.StartAsync();
        _url = _site.Urls.First();
        // Fresh settings keep a version put off in an earlier test from hiding the banner here.
        TestSetup.FreshSettings();
    }

    public async Task DisposeAsync()
    {
        // The flag is static, so leaving it set would make later tests see a repair offer.
        App.VideoEngineBroken = false;
        await _site.StopAsync();
        await _site.DisposeAsync();
    }

    private static Task CheckAsync(string feedUrl)
    {
        // The variable must be set before the check, since Updater reads the feed address from it.
        Environment.SetEnvironmentVariable("THIRAI_UPDATE_URL", feedUrl);
        return Updater.CheckAsync();
    }

    [Fact]
    public async Task NewerVersionIsOfferedWithTheBanner()
    {
        await CheckAsync(_url + "/update.json");

        Assert.Equal("1.1.0", Updater.Available);
        Assert.True(Updater.ShowBanner);
    }

    [Fact]
    public async Task SameVersionOrAnUnreachableFeedOffersNothing()
    {
        await CheckAsync(_url + "/current.json");
        Assert.Null(Updater.Available);
        Assert.False(Updater.ShowBanner);

        await CheckAsync("http://127.0.0.1:1/update.json");
        Assert.Null(Updater.Available);
        Assert.StartsWith("Couldn't look for a new version", Updater.Status);
    }

    [Fact]
    public async Task NotNowHidesTheBannerForThatVersionAndIsSaved()
    {
        await CheckAsync(_url + "/update.json");

        Updater.NotNow();
        Assert.False(Updater.ShowBanner);

        // Reloading from storage shows that NotNow saved the put-off version rather than only
        // hiding the banner.
        App.LoadSettings();
        Assert.Equal("1.1.0", App.Settings.UpdateNotNowVersion);
        Assert.False(Updater.ShowBanner);
    }

    [Fact]
    public async Task RepairIsOfferedWhateverTheVersionAndCantBePutOff()
    {
        App.VideoEngineBroken = true;
        await CheckAsync(_url + "/current.json");

        Assert.True(Updater.IsRepair);
        Assert.Equal(Updater.Current, Updater.Available);
        Updater.NotNow();
        Assert.True(Updater.ShowBanner);
    }

    [Fact]
    public async Task InstallDownloadsWithProgressAndACancelStartsNothing()
    {
        await CheckAsync(_url + "/update.json");
        using var cancel = new CancellationTokenSource();
        var progress = new CancelWhenDone(cancel);

        var said = await Updater.InstallAsync(progress, cancel.Token);

        // The last report being 1 shows the download finished before the cancel, so the message
        // confirms nothing was started afterward.
        Assert.Equal(1, progress.Reports[^1]);
        Assert.Equal("The update was stopped. Thirai stays as it is.", said);
    }

    /// <summary>Records the progress as it comes, and cancels once the download is whole.</summary>
    private sealed class CancelWhenDone(CancellationTokenSource cancel) : IProgress<double>
    {
        public List<double> Reports { get; } = [];

        public void Report(double value)
        {
            Reports.Add(value);
            // Cancelling only at 1 or more lets the whole download happen first.
            if (value >= 1) cancel.Cancel();
        }
    }
}
