using System.Windows.Media;
using Thirai.Services;

namespace Thirai.Models;

/// <summary>One poster on a row of suggestions, already worked out: its shape, its words,
/// its colour in place of an image that has not arrived yet.</summary>
public sealed class Tile
{
    public required BaseItemDto Item { get; init; }
    public required string Title { get; init; }
    public string? Subtitle { get; init; }
    public string? ImageUrl { get; init; }
    public string? Badge { get; init; }

    public bool Landscape { get; init; }
    public bool Large { get; init; }

    /// <summary>Portions 0..1, for Continue Watching.</summary>
    public double Progress { get; init; }
    public bool Watched { get; init; }

    /// <summary>
    /// Landscape cards are 16:9, so 470 wide is 264.375 high and 400 wide is 225; portrait is a
    /// fixed 250 by 375.
    /// </summary>
    public double Width => Landscape ? (Large ? 470 : 400) : 250;
    public double Height => Landscape ? Width * 9.0 / 16.0 : 375;

    /// <summary>
    /// Below 1% counts as not started, and a watched item shows no bar even with a position saved.
    /// </summary>
    public bool HasProgress => Progress > 0.01 && !Watched;
    /// <summary>
    /// The bar is inset by 28 overall; a 400-wide card at 0.5 gives (400 - 28) * 0.5 = 186.
    /// </summary>
    public double ProgressWidth => (Width - 28) * Math.Clamp(Progress, 0, 1);

    public bool HasSubtitle => !string.IsNullOrWhiteSpace(Subtitle);
    public bool HasBadge => !string.IsNullOrWhiteSpace(Badge);

    /// <summary>What a screen reader has for a card it could not describe: its title, and the
    /// words on it (a year, a length) when there are some.</summary>
    public override string ToString() => HasSubtitle ? $"{Title}, {Subtitle}" : Title;

    /// <summary>
    /// Picks the colour from the title, so a card keeps the same colour every time it is drawn. The
    /// cast to uint keeps a negative hash from giving a negative index.
    /// </summary>
    public Brush PlaceholderBrush
        => Themes.PlaceholderBrushes[(int)((uint)StableHash(Title) % (uint)Themes.PlaceholderBrushes.Length)];

    /// <summary>
    /// Its own hash instead of string.GetHashCode, whose value changes from one run of the program
    /// to the next; unchecked lets it wrap on long titles instead of throwing.
    /// </summary>
    private static int StableHash(string s)
    {
        unchecked
        {
            int h = 17;
            foreach (char c in s) h = h * 31 + c;
            return h;
        }
    }
}
