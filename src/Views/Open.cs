using System.Windows;
using System.Windows.Controls.Primitives;
using Thirai.Models;
using Thirai.Services;

namespace Thirai.Views;

/// <summary>Turns a tapped Jellyfin item into the right screen with one click.</summary>
public static class Open
{
    /// <summary>
    /// Series and seasons open the show page; folders browse; everything else opens the details
    /// screen when that feature is on (episodes skip it), or goes straight to playback.
    /// </summary>
    public static void Item(BaseItemDto item)
    {
        // Order matters: a season is checked before the generic folder branch so it opens inside
        // its series, and only with a known series id; without one it falls through to browsing.
        if (item.IsSeries)
        {
            App.Shell.Navigate(new ShowPage(item.Id, item.Name));
        }
        else if (item.IsSeason && item.SeriesId is { } seriesId)
        {
            App.Shell.Navigate(new ShowPage(seriesId, item.SeriesName ?? item.Name, item.Id));
        }
        else if (item.IsFolder)
        {
            App.Shell.Navigate(new BrowsePage(item));
        }
        else if (Features.Details && !item.IsEpisode)
        {
            App.Shell.Navigate(new DetailsPage(item));
        }
        else
        {
            App.Shell.Navigate(new PlayerPage(item));
        }
    }

    /// <summary>Handles a tile whose DataContext is its Tile — the pattern every tile in Thirai uses.</summary>
    public static void FromClick(RoutedEventArgs e)
    {
        // Only clicks raised by a button whose DataContext is a Tile are taken; anything else is
        // left unhandled for other handlers.
        if (e.OriginalSource is ButtonBase { DataContext: Tile tile })
        {
            e.Handled = true;
            Item(tile.Item);
        }
    }

    /// <summary>
    /// Resume tiles always play, skipping the show, folder and details routing in Item.
    /// </summary>
    public static void ResumeFromClick(RoutedEventArgs e)
    {
        if (e.OriginalSource is ButtonBase { DataContext: Tile tile })
        {
            e.Handled = true;
            App.Shell.Navigate(new PlayerPage(tile.Item));
        }
    }
}
