using System.Windows;
using LibVLCSharp.Shared;
using Thirai.Services;

namespace Thirai;

/// <summary>The window side of the application: start-up, the video engine and the Shell.</summary>
public partial class App : Application
{
    /// <summary>The window that holds the pages.</summary>
    public static Views.Shell Shell { get; private set; } = null!;

    /// <summary>The video engine; not there when <see cref="VideoEngineBroken"/>.</summary>
    public static LibVLC Vlc { get; private set; } = null!;

    /// <summary>Set just before Thirai closes itself; until then closing the window asks first.</summary>
    public static bool AllowExit { get; set; }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        LoadSettings();
        Themes.ApplySaved(Settings);

        try
        {
            Core.Initialize();
            Vlc = new LibVLC();
        }
        catch (Exception ex)
        {
            // The player shows its error card, and the Updater offers a repair.
            Log.Error("The video engine could not be loaded", ex);
            VideoEngineBroken = true;
        }

        Shell = new Views.Shell();
        Shell.ApplyWindowMode();
        Shell.Show();
        if (Settings.ShowOpening)
            Shell.Reset(new Views.SplashPage());
        else
            Shell.GoToStart();

        if (Settings.CheckForUpdates || VideoEngineBroken)
            _ = Updater.CheckAsync();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        ScreenTime.Flush();
        base.OnExit(e);
    }
}
