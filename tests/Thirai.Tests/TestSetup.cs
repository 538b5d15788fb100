using System.Runtime.CompilerServices;
using Xunit;

// App, ScreenTime and Pin hold static state, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Thirai.Tests;

internal static class TestSetup
{
    /// <summary>SettingsStore reads THIRAI_DATA_DIR once, so a fresh folder is named before anything touches it.</summary>
    [ModuleInitializer]
    internal static void UseFreshDataFolder()
    {
        Environment.SetEnvironmentVariable("THIRAI_DATA_DIR", Directory.CreateTempSubdirectory("thirai-tests-").FullName);
        // Discovery probes this machine alone, where the tests' Jellyfin stand-in answers.
        Environment.SetEnvironmentVariable("THIRAI_DISCOVERY_ADDRESS", "127.0.0.1");
    }

    /// <summary>The checkout's root, for tests that read the app's own markup.</summary>
    internal static string RepoRoot([CallerFilePath] string here = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(here)!, "..", ".."));

    /// <summary>Starts as a first run does: no settings file, then App's own start-up load.</summary>
    internal static void FreshSettings()
    {
        File.Delete(Services.SettingsStore.FilePath);
        App.LoadSettings();
    }
}
