using Thirai.Models;
using Thirai.Services;

namespace Thirai;

/// <summary>
/// The application's shared state: the settings and the Jellyfin client the pages read. This half
/// holds no WPF, so the tests compile it; App.xaml.cs holds the window side.
/// </summary>
public partial class App
{
    /// <summary>The one settings store; <see cref="Settings"/> is what it holds.</summary>
    public static SettingsStore Store { get; } = new();

    public static AppSettings Settings => Store.Settings;

    /// <summary>The linked profile's client, or null while nothing is linked.</summary>
    public static JellyfinClient? Jellyfin { get; private set; }

    /// <summary>Set by the window side when VLC can't load; the Updater then offers a repair.</summary>
    public static bool VideoEngineBroken { get; set; }

    /// <summary>Startup's order: the settings first, then the client that is built from them.</summary>
    public static void LoadSettings()
    {
        Store.Load();
        RefreshClient();
    }

    /// <summary>A client for the saved server, profile and token; null unless all three are there and the token opens.</summary>
    public static void RefreshClient()
    {
        Jellyfin = Settings.IsLinked && Store.GetToken() is { } token
            ? new JellyfinClient(Settings.ServerUrl, Settings.DeviceId, token)
            : null;
    }
}
