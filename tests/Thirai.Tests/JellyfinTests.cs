using System.Net;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Thirai.Models;
using Thirai.Services;
using Xunit;

namespace Thirai.Tests;

/// <summary>The jobs that talk to the server, each against a fresh Jellyfin stand-in on this machine.</summary>
public class JellyfinTests : IAsyncLifetime
{
    private const string Admin = "Parent", AdminPassword = "open sesame", Viewer = "Nani", ViewerId = "u-nani";
    private WebApplication _server = null!;
    private string _url = "";

    /// <summary>
    /// xUnit builds a new instance of the class for each test, so every test gets its own server
    /// and fresh settings.
    /// </summary>
    public async Task InitializeAsync()
    {
        // Port 0 lets the system pick a free port, so the real address can only be read from Urls
        // after StartAsync has bound it.
        _server = JellyfinServer.StandIn.Create(["--urls", "http://127.0.0.1:0"]);
        await _server.StartAsync();
        _url = _server.Urls.First();
        TestSetup.FreshSettings();
    }

    public async Task DisposeAsync()
    {
        await _server.StopAsync();
        await _server.DisposeAsync();
    }

    /// <summary>As the settings page keeps a link: server, profile and key saved, then the client rebuilt.</summary>
    private static void SaveLink(JellyfinClient viewer, AuthenticationResult auth)
    {
        App.Settings.ServerUrl = viewer.BaseUrl;
        App.Settings.UserId = auth.User!.Id;
        App.Settings.UserName = auth.User.Name;
        // The token goes to the store rather than to Settings, and Save writes it before
        // RefreshClient builds App.Jellyfin from the saved values.
        App.Store.SetToken(auth.AccessToken);
        App.Store.Save();
        App.RefreshClient();
    }

    private async Task<JellyfinClient> LinkViewerAsync()
    {
        var viewer = new JellyfinClient(_url, App.Settings.DeviceId);
        SaveLink(viewer, await viewer.AuthenticateByNameAsync(Viewer, ""));
        // Returns App.Jellyfin, the client rebuilt from the saved link, not the local one, so the
        // tests exercise what was stored.
        return App.Jellyfin!;
    }

    private async Task<JellyfinClient> SignInAsync(string user, string password)
    {
        // The setup client gets a device id different from the viewer's, and its token is only
        // attached with WithToken and never saved, so App.Jellyfin is left unchanged.
        var setup = new JellyfinClient(_url, App.Settings.DeviceId + "-setup");
        return setup.WithToken((await setup.AuthenticateByNameAsync(user, password)).AccessToken!);
    }

    [Fact]
    public async Task CheckConnectionReadsTheServersNameAndVersion()
    {
        // The client has no token here, so the server's name and version are read without signing
        // in.
        var info = await new JellyfinClient(_url, App.Settings.DeviceId).GetPublicInfoAsync();

        Assert.Equal("Family Media", info.ServerName);
        Assert.Equal("10.10.7", info.Version);
    }

    [Fact]
    public async Task QuickConnectLinksTheChosenProfile()
    {
        var admin = await SignInAsync(Admin, AdminPassword);
        var profile = (await admin.GetUsersAsync()).Single(u => !u.IsAdmin);

        var viewer = new JellyfinClient(admin.BaseUrl, App.Settings.DeviceId);
        Assert.True(await viewer.IsQuickConnectEnabledAsync());
        // The viewer starts a request, the admin approves its code for the chosen profile, and
        // only then can the viewer trade the request's secret for a token.
        var request = await viewer.QuickConnectInitiateAsync();
        Assert.True(await admin.QuickConnectAuthorizeAsync(request.Code!, profile.Id));
        SaveLink(viewer, await viewer.AuthenticateWithQuickConnectAsync(request.Secret!));

        // As at the next start.
        App.LoadSettings();
        // After the reload, both the saved name and a working client built from disk show that the
        // link held.
        Assert.Equal(Viewer, App.Settings.UserName);
        Assert.Equal(["Films", "Shows"], (await App.Jellyfin!.GetLibrariesAsync(App.Settings.UserId)).Select(l => l.Name));
    }

    [Fact]
    public async Task NonAdminSignInIsRefusedTheProfileList()
    {
        var viewer = await SignInAsync(Viewer, "");

        // A viewer's token is refused the user list with an auth exception, not given an empty
        // list.
        await Assert.ThrowsAsync<JellyfinAuthException>(viewer.GetUsersAsync);
    }

    [Fact]
    public async Task ViewerLinksWithOwnNameAndPassword()
    {
        var viewer = new JellyfinClient(_url, App.Settings.DeviceId);
        // A wrong password surfaces as JellyfinAuthException carrying the HTTP status, here 401.
        var refused = await Assert.ThrowsAsync<JellyfinAuthException>(() => viewer.AuthenticateByNameAsync(Viewer, "wrong"));
        Assert.Equal(HttpStatusCode.Unauthorized, refused.Status);

        SaveLink(viewer, await viewer.AuthenticateByNameAsync(Viewer, ""));

        Assert.NotEmpty(await App.Jellyfin!.GetLibrariesAsync(ViewerId));
    }

    [Fact]
    public async Task AfterLogoutTheOldTokenIsRefused()
    {
        var linked = await LinkViewerAsync();

        await linked.LogoutAsync();

        // The same client that logged out is used again, and its next call is expected to fail
        // with an auth exception.
        await Assert.ThrowsAsync<JellyfinAuthException>(() => linked.GetLibrariesAsync(ViewerId));
    }

    [Fact]
    public async Task LibraryAccessSetByTheAdminChangesWhatTheViewerSees()
    {
        var viewer = await LinkViewerAsync();
        var admin = await SignInAsync(Admin, AdminPassword);
        var all = await admin.GetAllLibrariesAsync();
        // Music is on the server, but not a library Thirai shows.
        Assert.Equal(["Films", "Shows"], all.Select(l => l.Name));

        // Granting only the first library's id narrows the already linked viewer to Films without
        // the viewer signing in again.
        await admin.SetLibraryAccessAsync(ViewerId, [all[0].Id]);

        Assert.Equal(["Films"], (await viewer.GetLibrariesAsync(ViewerId)).Select(l => l.Name));
    }

    [Fact]
    public async Task FavouritesAndProgressFillTheHomeRows()
    {
        var jellyfin = await LinkViewerAsync();

        await jellyfin.SetFavouriteAsync(ViewerId, "film-kite", true);
        await jellyfin.ReportStartAsync("film-river", 0, "session");
        // Ticks are 100-nanosecond units, so 30_000_000_000 is 3,000 seconds, fifty minutes into
        // the film; the resume row then holds that film alone at that position.
        await jellyfin.ReportProgressAsync("film-river", 30_000_000_000, "session", isPaused: false);

        Assert.Equal(["Cloud Kite"], (await jellyfin.GetFavoritesAsync(ViewerId)).Select(i => i.Name));
        var resume = Assert.Single(await jellyfin.GetResumeAsync(ViewerId));
        Assert.Equal("film-river", resume.Id);
        Assert.Equal(30_000_000_000, resume.UserData!.PlaybackPositionTicks);
    }

    [Fact]
    public async Task TheBrowsePagesSortsGiveTheirThreeOrders()
    {
        var jellyfin = await LinkViewerAsync();
        // The sort buttons' tags, read as BrowsePage reads them.
        var xaml = File.ReadAllText(Path.Combine(TestSetup.RepoRoot(), "src", "Views", "BrowsePage.xaml"));
        var orders = new List<string>();
        // The pattern only matches where GroupName comes right before Tag, and it collects tags in
        // file order. The expected list has three entries, so a missed button or an extra one
        // fails the test.
        foreach (Match tag in Regex.Matches(xaml, "GroupName=\"Sort\" Tag=\"(\\w+)\""))
        {
            // Each tag must name an ItemSort value, so a rename in the markup or in the enum
            // breaks here.
            Assert.True(Enum.TryParse(tag.Groups[1].Value, out ItemSort sort));
            orders.Add(string.Join(", ", (await jellyfin.GetChildrenAsync(ViewerId, "lib-films", sort)).Select(i => i.Name)));
        }

        Assert.Equal(["Apple Orchard, Big River, Cloud Kite", "Cloud Kite, Apple Orchard, Big River", "Big River, Apple Orchard, Cloud Kite"],
            orders);
    }

    [Fact]
    public async Task ShowHasSeasonsTheirEpisodesAndTheNextEpisode()
    {
        var jellyfin = await LinkViewerAsync();

        var seasons = await jellyfin.GetSeasonsAsync(ViewerId, "series-garden");
        Assert.Equal(["Season 1", "Season 2"], seasons.Select(s => s.Name));
        Assert.Equal(["Snail Race", "Night Owls"],
            (await jellyfin.GetEpisodesAsync(ViewerId, "series-garden", seasons[1].Id)).Select(e => e.Name));
        // After ep-1-2 the next episode is Snail Race, the first of Season 2, so the lookup
        // crosses into the next season; ep-2-2 has no next episode and gives null.
        Assert.Equal("Snail Race", (await jellyfin.GetNextEpisodeAsync(ViewerId, "series-garden", "ep-1-2"))?.Name);
        Assert.Null(await jellyfin.GetNextEpisodeAsync(ViewerId, "series-garden", "ep-2-2"));
    }

    [Fact]
    public async Task DetailsReadFreshDataAndMarkWatchedAndBack()
    {
        var jellyfin = await LinkViewerAsync();

        // Each change is followed by a fresh GetItemAsync, so the Played flag is read back from
        // the server both times.
        await jellyfin.SetWatchedAsync(ViewerId, "film-apple", true);
        var item = await jellyfin.GetItemAsync(ViewerId, "film-apple");
        Assert.Equal("Apple Orchard", item.Name);
        Assert.True(item.UserData!.Played);

        await jellyfin.SetWatchedAsync(ViewerId, "film-apple", false);
        Assert.False((await jellyfin.GetItemAsync(ViewerId, "film-apple")).UserData!.Played);
    }

    [Fact]
    public async Task SearchFindsItsItemAndNotTheOthers()
    {
        var jellyfin = await LinkViewerAsync();

        // A lower-case query finds "Big River" and leaves the other films out.
        Assert.Equal(["Big River"], (await jellyfin.SearchAsync(ViewerId, "river", default)).Select(i => i.Name));
    }

    [Fact]
    public async Task DiscoveryFindsTheStandInAtTheSetAddress()
    {
        var found = Assert.Single(await ServerDiscovery.FindAsync(TimeSpan.FromSeconds(1)));

        Assert.Equal(_url, found.Address);
        Assert.Equal("Family Media", found.Name);
    }
}

public class NormalizeUrlTests
{
    [Fact]
    public void TypedAddressesTakeJellyfinsSchemeAndPort()
    {
        Assert.Equal("http://jellyfin.home:8096", JellyfinClient.NormalizeUrl(" jellyfin.home "));
        Assert.Equal("http://192.168.1.10:9000", JellyfinClient.NormalizeUrl("192.168.1.10:9000"));
        Assert.Equal("http://jellyfin.home:8096/jellyfin", JellyfinClient.NormalizeUrl("jellyfin.home/jellyfin/"));
        Assert.Equal("https://media.example.org", JellyfinClient.NormalizeUrl("https://media.example.org/"));
    }
}
