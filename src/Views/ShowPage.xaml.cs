/*
 * Shows a series, with season tabs and the chosen season's episodes. The first OnShown loads the
 * seasons, picks a start season and loads its episodes. Later OnShown calls reload the current
 * season and keep the scroll position. _currentSeasonId records the season last asked for, so a
 * fetch that finishes after another season was picked is dropped. Load failures replace the shell
 * with a MessagePage: Updated for an auth error, Offline otherwise.
 */
using System.Linq;
using System.Windows.Controls;
using System.Windows.Markup;
using Thirai.Controls;
using Thirai.Models;
using Thirai.Services;

namespace Thirai.Views;

/// <summary>
/// A show, season by season. The seasons sit in a row above the episodes, which
/// scroll with the page like any other listing (a kid is already scrolling here).
/// Picking a season loads just that season's episodes.
/// </summary>
public partial class ShowPage : IPage
{
    private readonly string _seriesId;
    private readonly string? _preferredSeasonId;
    private string? _currentSeasonId;
    private bool _loadedOnce;

    public ShowPage(string seriesId, string title, string? seasonId = null)
    {
        InitializeComponent();
        _seriesId = seriesId;
        _preferredSeasonId = seasonId;
        Header.Title = title;
    }

    public async void OnShown()
    {
        try
        {
            if (!_loadedOnce)
            {
                // The flag is set before the await, so a second OnShown during the first load
                // takes the reload branch.
                _loadedOnce = true;
                await LoadSeasonsAsync();
            }
            else
                await LoadEpisodesAsync(_currentSeasonId, keepScroll: true);
        }
        catch (Exception exception)
        {
            Log.Error("Could not open show", exception);
            App.Shell.Reset(new MessagePage(
                exception is JellyfinAuthException ? MessageKind.Updated : MessageKind.Offline));
        }
    }

    private async Task LoadSeasonsAsync()
    {
        var seasons = await App.Jellyfin.GetSeasonsAsync(App.Settings.UserId!, _seriesId);
        if (seasons.Count == 0)
        {
            // A series with no seasons lists its episodes with a null season id.
            await LoadEpisodesAsync(null, keepScroll: false);
            return;
        }

        // The preferred season comes first, then the first season with unplayed items that is not
        // marked played, then the first season. For example, if season 1 is fully played and
        // season 2 has 3 unplayed episodes, season 2 opens.
        var start = seasons.FirstOrDefault(s => s.Id == _preferredSeasonId)
                    ?? seasons.FirstOrDefault(s => s.UserData?.UnplayedItemCount is > 0 && s.UserData.Played != true)
                    ?? seasons[0];

        // A single season gets no tab row.
        if (seasons.Count > 1)
        {
            // A tab row, so it reads like a choice is to be made.
            SeasonList.ItemsSource = seasons.Select(s =>
            {
                // A shared GroupName makes checking one tab uncheck the others.
                var tab = new RadioButton
                {
                    Content = s.Name,
                    Tag = s.Id,
                    GroupName = "Seasons",
                    Style = (System.Windows.Style)FindResource("PillToggle"),
                    IsChecked = s.Id == start.Id
                };
                // The handler is attached after IsChecked is set, so the start tab does not
                // trigger a second load.
                tab.Checked += Season_Checked;
                return tab;
            }).ToList();
            SeasonList.Visibility = System.Windows.Visibility.Visible;
        }

        await LoadEpisodesAsync(start.Id, keepScroll: false);
    }

    private async Task LoadEpisodesAsync(string? seasonId, bool keepScroll = false)
    {
        _currentSeasonId = seasonId;
        // The dots show only when the list is empty, for example after Season_Checked clears it. A
        // reload over existing episodes shows no dots.
        LoadingDots.Visibility = EpisodeList.HasItems
            ? System.Windows.Visibility.Collapsed
            : System.Windows.Visibility.Visible;

        // The offset is read before the await, while the old list is still laid out.
        var offset = Scroller.VerticalOffset;
        var jellyfin = App.Jellyfin;
        var episodes = await jellyfin.GetEpisodesAsync(App.Settings.UserId!, _seriesId, seasonId);

        // Another season may have been picked while we fetched.
        if (_currentSeasonId != seasonId)
            return;

        EpisodeList.ItemsSource = episodes.Select(e => TileFactory.Episode(e, jellyfin)).ToList();
        LoadingDots.Visibility = System.Windows.Visibility.Collapsed;

        // The restore is queued on the dispatcher so it runs after the new items have been laid
        // out.
        if (keepScroll)
            Dispatcher.InvokeAsync(() => Scroller.ScrollToVerticalOffset(offset));
        else
            Scroller.ScrollToTop();
    }

    private async void Season_Checked(object sender, System.Windows.RoutedEventArgs e)
    {
        // Ignores senders without a string Tag, and re-checks of the season already shown.
        if (sender is not RadioButton { Tag: string seasonId } || seasonId == _currentSeasonId)
            return;

        try
        {
            EpisodeList.ItemsSource = null; // "Loading…" takes over while we fetch.
            await LoadEpisodesAsync(seasonId);
        }
        catch (Exception exception)
        {
            Log.Error("Could not load season", exception);
            App.Shell.Reset(new MessagePage(MessageKind.Offline));
        }
    }

    /// <summary>
    /// Clicks inside the list that come from anything but a tile's button are ignored.
    /// </summary>
    private void Episode_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Only a tile opens something.
        if (e.OriginalSource is System.Windows.Controls.Primitives.ButtonBase { DataContext: Tile })
            Open.FromClick(e);
    }
}
