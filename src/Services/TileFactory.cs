using System.Globalization;
using Thirai.Models;

namespace Thirai.Services;

/// <summary>Turns Jellyfin's items into the tiles the rows show: picture, words, shape and progress.</summary>
public static class TileFactory
{
    private const int PosterWidth = 400, LandscapeWidth = 720;

    public static Tile Item(BaseItemDto item, JellyfinClient client)
    {
        var landscape = item.PrimaryImageAspectRatio > 1;
        return new Tile
        {
            Item = item,
            Title = item.Name,
            Subtitle = item.IsEpisode ? Join(item.SeriesName, EpisodeNumber(item)) : Join(Year(item), Length(item)),
            ImageUrl = client.PrimaryImage(item, landscape ? LandscapeWidth : PosterWidth)
                       ?? client.SeriesPoster(item, PosterWidth),
            Badge = Unwatched(item),
            Landscape = landscape,
            Progress = item.Progress,
            Watched = item.UserData?.Played == true,
        };
    }

    /// <summary>Continue watching: wide, with the backdrop and how far it got.</summary>
    public static Tile Resume(BaseItemDto item, JellyfinClient client) => new()
    {
        Item = item,
        Title = item.IsEpisode ? item.SeriesName ?? item.Name : item.Name,
        Subtitle = item.IsEpisode ? Join(EpisodeNumber(item), item.Name) : Join(Year(item), Length(item)),
        ImageUrl = client.BackdropImage(item, LandscapeWidth) ?? client.PrimaryImage(item, LandscapeWidth)
                   ?? client.SeriesPoster(item, PosterWidth),
        Landscape = true,
        Large = true,
        Progress = item.Progress,
        Watched = item.UserData?.Played == true,
    };

    public static Tile Library(BaseItemDto item, JellyfinClient client) => new()
    {
        Item = item,
        Title = item.Name,
        ImageUrl = client.PrimaryImage(item, LandscapeWidth),
        Landscape = true,
    };

    /// <summary>An episode on the show page; without its own picture it borrows its series'.</summary>
    public static Tile Episode(BaseItemDto item, JellyfinClient client) => new()
    {
        Item = item,
        Title = item.IndexNumber is { } number ? $"{number}. {item.Name}" : item.Name,
        Subtitle = Length(item),
        ImageUrl = client.PrimaryImage(item, LandscapeWidth) ?? client.SeriesPoster(item, PosterWidth),
        Landscape = true,
        Progress = item.Progress,
        Watched = item.UserData?.Played == true,
    };

    private static string? Year(BaseItemDto item) =>
        item.ProductionYear?.ToString(CultureInfo.InvariantCulture);

    /// <summary>The length as the details page writes it; nothing for series and folders.</summary>
    private static string? Length(BaseItemDto item) =>
        !item.IsFolder && item.RunTimeTicks is > 0 ? Views.DetailsPage.Length(TimeSpan.FromTicks(item.RunTimeTicks.Value)) : null;

    /// <summary>"S1 E2", with what is known of the two numbers.</summary>
    private static string? EpisodeNumber(BaseItemDto item) =>
        Join(item.ParentIndexNumber is { } season ? $"S{season}" : null,
             item.IndexNumber is { } episode ? $"E{episode}" : null, " ");

    /// <summary>A series' unwatched episodes.</summary>
    private static string? Unwatched(BaseItemDto item) =>
        item.IsSeries && item.UserData?.UnplayedItemCount is > 0 and var count
            ? count.ToString(CultureInfo.CurrentCulture)
            : null;

    private static string? Join(string? first, string? second, string separator = " · ") =>
        first is null ? second : second is null ? first : first + separator + second;
}
