/*
 * Loads the home screen's rows each time the page is shown. Libraries, resume items and favorites
 * are requested from the Jellyfin client at the same time, turned into tiles and bound to their
 * lists, and any row that comes back empty is hidden. A failed load replaces the whole shell with
 * a message page: a refused login asks for setup, and any other error shows the offline notice.
 * Tile clicks go to Open, which picks the next screen.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using Thirai.Controls;
using Thirai.Services;

namespace Thirai.Views;

/// <summary>The home screen: libraries, continue watching and favorites, built from Jellyfin.</summary>
public partial class HomePage : UserControl, IPage
{
    public HomePage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// The _loading flag drops repeat calls while a load is still awaiting, so two overlapping
    /// loads can't race to fill the lists.
    /// </summary>
    public async void OnShown()
    {
        if (_loading)
        {
            return;
        }

        _loading = true;
        var settings = App.Settings;
        var client = App.Jellyfin;
        Greeting.Refresh();
        // The dots appear only on a first load. When libraries are already listed, the old tiles
        // stay on screen while the refresh runs.
        LoadingDots.Visibility = LibrariesList.HasItems ? Visibility.Collapsed : Visibility.Visible;

        try
        {
            // All three tasks start before any await, so the requests run together. A turned-off
            // row gets an already finished empty list, so Fill hides its section like any other
            // empty row.
            var libraries = client.GetLibrariesAsync(settings.UserId);
            var resume = settings.ShowContinueWatching
                ? client.GetResumeAsync(settings.UserId)
                : Task.FromResult(new List<Models.BaseItemDto>());
            var favorites = settings.ShowFavorites
                ? client.GetFavoritesAsync(settings.UserId)
                : Task.FromResult(new List<Models.BaseItemDto>());
            await Task.WhenAll(libraries, resume, favorites);

            // Reading Result here doesn't block, because WhenAll has finished every task.
            Fill(ResumeSection, ResumeList, resume.Result.Select(i => TileFactory.Resume(i, client)));
            Fill(FavoritesSection, FavoritesList, favorites.Result.Select(i => TileFactory.Item(i, client)));
            Fill(LibrariesSection, LibrariesList,
                libraries.Result.Where(l => !settings.HiddenLibraryIds.Contains(l.Id)).Select(l => TileFactory.Library(l, client)));
        }
        catch (JellyfinAuthException ex)
        {
            // This catch must stay above the general Exception catch, or an auth refusal would
            // show the offline page instead.
            Log.Error("The viewer's access was refused by Jellyfin (token revoked?)", ex);
            App.Shell.Reset(new MessagePage(MessageKind.NeedsSetup));
        }
        catch (Exception ex)
        {
            Log.Error("Could not reach Jellyfin", ex);
            App.Shell.Reset(new MessagePage(MessageKind.Offline));
        }
        finally
        {
            // The flag is cleared even after a failure, so a later OnShown can try again.
            LoadingDots.Visibility = Visibility.Collapsed;
            _loading = false;
        }
    }

    private bool _loading;

    /// <summary>
    /// The tiles are turned into a list once, so the bound items and the visibility check use the
    /// same list; zero tiles collapse the section.
    /// </summary>
    private static void Fill(FrameworkElement section, ItemsControl list, IEnumerable<Models.Tile> tiles)
    {
        var items = tiles.ToList();
        list.ItemsSource = items;
        section.Visibility = items.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Tile_Click(object sender, RoutedEventArgs e) => Open.FromClick(e);

    private void Resume_Click(object sender, RoutedEventArgs e) => Open.ResumeFromClick(e);
}
