/*
 * Round-trips settings through the settings file and App.LoadSettings: saved values and the device
 * id come back, an old kiosk switch becomes a locked exit, and a file that isn't JSON is set aside
 * while defaults are written. Also checks the Full-mode exit fallback and that the token is kept
 * out of the file but still rebuilds App.Jellyfin.
 */
using Thirai.Models;
using Thirai.Services;
using Xunit;

namespace Thirai.Tests;

public class SettingsTests
{
    [Fact]
    public void SavedSettingsLoadBack()
    {
        TestSetup.FreshSettings();
        App.Settings.Mode = ViewerMode.Easy;
        App.Settings.GreetingName = "Anna";
        App.Settings.HelpContacts.Add(new HelpContact { Name = "Ravi", Phone = "0123" });
        var deviceId = App.Settings.DeviceId;
        App.Store.Save();

        App.LoadSettings();

        Assert.Equal(ViewerMode.Easy, App.Settings.Mode);
        Assert.Equal("Anna", App.Settings.GreetingName);
        Assert.Equal("Ravi", Assert.Single(App.Settings.HelpContacts).Name);
        Assert.Equal(deviceId, App.Settings.DeviceId);
        // The mode is written as its name, not as a number.
        Assert.Contains("\"Easy\"", File.ReadAllText(SettingsStore.FilePath));
    }

    [Fact]
    public void OldKioskSwitchLoadsAsLockedExit()
    {
        // A file with only the old KioskMode key; loading turns it into a locked exit and clears
        // the old switch.
        File.WriteAllText(SettingsStore.FilePath, """{ "Mode": "Easy", "KioskMode": true }""");

        App.LoadSettings();

        Assert.Equal(ExitOption.Locked, App.Settings.Exit);
        Assert.False(App.Settings.KioskMode);
    }

    [Fact]
    public void BrokenFileIsKeptAndFreshSettingsAreWritten()
    {
        // Earlier broken copies are removed first, so Single sees only the one this load makes.
        foreach (var old in Directory.GetFiles(SettingsStore.Folder, "settings.json.broken-*")) File.Delete(old);
        File.WriteAllText(SettingsStore.FilePath, "{ this is not json");

        App.LoadSettings();

        var kept = Assert.Single(Directory.GetFiles(SettingsStore.Folder, "settings.json.broken-*"));
        Assert.Equal("{ this is not json", File.ReadAllText(kept));
        // Defaults apply, so the mode is Simple, and a new file with a DeviceId replaces the
        // broken one.
        Assert.Equal(ViewerMode.Simple, App.Settings.Mode);
        Assert.Contains("\"DeviceId\"", File.ReadAllText(SettingsStore.FilePath));
    }

    [Fact]
    public void LockedExitFallsBackToTheButtonInFullMode()
    {
        TestSetup.FreshSettings();
        App.Settings.Exit = ExitOption.Locked;

        App.Settings.Mode = ViewerMode.Easy;
        Assert.Equal(ExitOption.Locked, App.Settings.EffectiveExit);
        App.Settings.Mode = ViewerMode.Full;
        // Exit itself stays Locked; only EffectiveExit falls back to Button in Full mode.
        Assert.Equal(ExitOption.Button, App.Settings.EffectiveExit);
    }

    [Fact]
    public void SavedTokenComesBackAndBuildsTheClient()
    {
        TestSetup.FreshSettings();
        App.Settings.ServerUrl = "http://127.0.0.1:8096";
        App.Settings.UserId = "viewer";
        App.Store.SetToken("secret-token");
        App.Store.Save();
        Assert.DoesNotContain("secret-token", File.ReadAllText(SettingsStore.FilePath));

        App.LoadSettings();

        Assert.Equal("secret-token", App.Store.GetToken());
        Assert.Equal("secret-token", App.Jellyfin?.Token);
        Assert.Equal("http://127.0.0.1:8096", App.Jellyfin?.BaseUrl);
        // The client rebuilt on load uses the saved URL, the stored token and the settings' device
        // id.
        Assert.Equal(App.Settings.DeviceId, App.Jellyfin?.DeviceId);
    }

    [Fact]
    public void NoUsableTokenLeavesTheClientNull()
    {
        TestSetup.FreshSettings();
        App.Settings.ServerUrl = "http://127.0.0.1:8096";
        App.Settings.UserId = "viewer";
        App.RefreshClient();
        Assert.Null(App.Jellyfin);

        // A token sealed for someone else does not open.
        App.Settings.ProtectedToken = Convert.ToBase64String(new byte[40]);
        // A token that does not open makes GetToken return null and leaves no client, rather than
        // throwing.
        App.RefreshClient();
        Assert.Null(App.Store.GetToken());
        Assert.Null(App.Jellyfin);
    }
}
