using Thirai.Models;

namespace Thirai.Services;

///What the grown-up has left enabled, in one place. The settings stay on disk, so choosing Simple
///just puts things to sleep: switching back brings every tuned value back exactly as it was.
public static class Features
{
    /// <summary>
    /// Every flag below is read live, so a change of mode takes effect on the next read without a
    /// restart.
    /// </summary>
    static ViewerMode Mode => App.Settings.Mode;

    public static bool Search        => Mode != ViewerMode.Simple;
    public static bool Details       => Mode != ViewerMode.Simple;
    public static bool Favourites    => Mode != ViewerMode.Simple;
    public static bool MarkWatched   => Mode == ViewerMode.Full;
    public static bool PlayerTracks  => Mode != ViewerMode.Simple;
    public static bool PlayerSpeed   => Mode == ViewerMode.Full;
    public static bool Sorting       => Mode == ViewerMode.Full;
    public static bool SettingsButton => Mode != ViewerMode.Simple;

    /// <summary>
    /// Simple mode allows zoom up to 140%, the other modes only up to 130%; a stored 200 in Easy
    /// gives a scale of 1.3.
    /// </summary>
    public static double Scale => Mode switch
    {
        ViewerMode.Easy => Math.Clamp(App.Settings.EasyZoomPercent, 50, 130) / 100.0,
        ViewerMode.Full => Math.Clamp(App.Settings.FullZoomPercent, 50, 130) / 100.0,
        _ => Math.Clamp(App.Settings.SimpleZoomPercent, 50, 140) / 100.0,
    };

    /// <summary>
    /// Each array lines up index by index with ZoomNames, so both must keep four entries.
    /// </summary>
    public static int[] ZoomSteps(ViewerMode mode) => mode switch
    {
        ViewerMode.Easy => [75, 85, 100, 115],
        ViewerMode.Full => [60, 68, 80, 95],
        _ => [85, 100, 115, 130],
    };

    public static readonly string[] ZoomNames = ["Smaller", "Standard", "Larger", "Largest"];
}
