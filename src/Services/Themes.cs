using System.Windows;
using System.Windows.Media;
using Thirai.Models;

namespace Thirai.Services;

/// <summary>
/// The looks the grown-up can pick: Simple mode's themes, and Easy and Full modes' backgrounds
/// with an accent colour. <see cref="Apply"/> writes the brushes into the application's resources,
/// where the styles read them as DynamicResource, so a pick shows at once.
/// </summary>
public static class Themes
{
    public sealed record SimpleTheme(string Name, Color[] Colours);
    public sealed record Background(string Name, string Bg, string Secondary);
    public sealed record Accent(string Name, Color Colour);

    /// <summary>Simple mode's looks: the background, then the text on it.</summary>
    public static readonly SimpleTheme[] SimpleThemes =
    [
        new("Bright", [Hex("#FAF7F0"), Hex("#1E1E1E")]),
        new("Evening", [Hex("#2B2238"), Hex("#F3EEE6")]),
        new("Night", [Hex("#000000"), Hex("#E8E8E8")]),
        new("Mist", [Hex("#DCE3E8"), Hex("#22313C")]),
    ];

    public static readonly Background[] Backgrounds =
    [
        new("Graphite", "#1F2226", "#2C3036"),
        new("Chocolate", "#2A1E19", "#3A2B24"),
        new("Midnight", "#101828", "#1C2638"),
        new("Forest", "#14221B", "#1F3228"),
    ];

    public static readonly Accent[] Accents =
    [
        new("Gold", Hex("#E8B339")),
        new("Lime", Hex("#A4D65E")),
        new("Sky", Hex("#5FB4E8")),
        new("Coral", Hex("#F07F6A")),
    ];

    /// <summary>Stand-in colours for tiles whose picture has not arrived.</summary>
    public static readonly Brush[] PlaceholderBrushes =
        new[] { "#3B4A5A", "#5A3B4A", "#3B5A4A", "#5A4F3B", "#46405E", "#2F5357" }
            .Select(hex => (Brush)Frozen(Hex(hex))).ToArray();

    public static Color Hex(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    public static string DefaultAccent(ViewerMode mode) => mode == ViewerMode.Full ? "Lime" : "Gold";

    public static string DefaultBackground(ViewerMode mode) => mode switch
    {
        ViewerMode.Easy => "Graphite",
        ViewerMode.Full => "Chocolate",
        _ => "Bright",
    };

    public static bool IsKnownAccent(string? name) => Accents.Any(a => a.Name == name);
    public static bool IsKnownBackground(string? name) => Backgrounds.Any(b => b.Name == name);
    public static bool IsKnownSimpleTheme(string? name) => SimpleThemes.Any(t => t.Name == name);

    /// <summary>
    /// Shows a look: in Simple mode <paramref name="background"/> names a simple theme, otherwise a
    /// background. Unknown names fall back to the mode's defaults.
    /// </summary>
    public static void Apply(ViewerMode mode, string accent, string background)
    {
        Color bg, secondary, text;
        if (mode == ViewerMode.Simple)
        {
            var theme = SimpleThemes.FirstOrDefault(t => t.Name == background) ?? SimpleThemes[0];
            (bg, text) = (theme.Colours[0], theme.Colours[1]);
            // Cards stand a little apart from the page, towards the text colour.
            secondary = Color.FromRgb((byte)((bg.R * 9 + text.R) / 10), (byte)((bg.G * 9 + text.G) / 10), (byte)((bg.B * 9 + text.B) / 10));
        }
        else
        {
            var back = Backgrounds.FirstOrDefault(b => b.Name == background)
                       ?? Backgrounds.First(b => b.Name == DefaultBackground(mode));
            (bg, secondary, text) = (Hex(back.Bg), Hex(back.Secondary), Colors.White);
        }
        var colour = (Accents.FirstOrDefault(a => a.Name == accent)
                      ?? Accents.First(a => a.Name == DefaultAccent(mode))).Colour;

        var resources = Application.Current.Resources;
        resources["BackgroundBrush"] = Frozen(bg);
        resources["SecondaryBrush"] = Frozen(secondary);
        resources["TextBrush"] = Frozen(text);
        resources["AccentBrush"] = Frozen(colour);
    }

    /// <summary>Puts the saved look back, as after a preview on the settings page.</summary>
    public static void ApplySaved(AppSettings settings) =>
        Apply(settings.Mode, settings.AccentFor(settings.Mode), settings.BackgroundFor(settings.Mode));

    private static SolidColorBrush Frozen(Color colour)
    {
        var brush = new SolidColorBrush(colour);
        brush.Freeze();
        return brush;
    }
}
