/*
 * Shows one item's details, drawn at once from the item the page was given and drawn again from a
 * fresh server copy each time the page is shown. Show fills every field from a BaseItemDto and
 * runs again after each change. The favourite and watched toggles go through Change, which sends
 * the request, flips the local UserData only if the request succeeds, and then redraws. The Play
 * and Continue buttons open PlayerPage with whatever copy of the item _item holds at that moment.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Thirai.Models;
using Thirai.Services;

namespace Thirai.Views;

/// <summary>
/// A thing in bigger type: what it is, how to begin, and (for viewers, turned on) how it was.
/// </summary>
public partial class DetailsPage : UserControl, IPage
{
    /// <summary>
    /// Replaced by the fetched copy in OnShown, so later toggles and playback use the newer data
    /// once it has arrived.
    /// </summary>
    private BaseItemDto _item;

    public DetailsPage(BaseItemDto item)
    {
        InitializeComponent();
        _item = item;
        Header.Title = item.Name;
        // Drawing from the list's data right away keeps the page from being empty while the fresh
        // copy loads.
        Show(item);
    }

    public async void OnShown()
    {
        LoadingDots.Visibility = Visibility.Visible;
        try
        {
            // Fresh data - watching can have moved since the list was drawn.
            _item = await App.Jellyfin.GetItemAsync(App.Settings.UserId, _item.Id);
            Show(_item);
        }
        catch (System.Exception ex)
        {
            // Still shows what the list gave us.
            Log.Error($"Could not load details for {_item.Name}", ex);
            // Only an auth failure leaves the page; any other error keeps the earlier data on
            // screen.
            if (ex is JellyfinAuthException)
            {
                App.Shell.Reset(new MessagePage(MessageKind.NeedsSetup));
            }
        }
        finally
        {
            LoadingDots.Visibility = Visibility.Collapsed;
        }
    }

    private void Show(BaseItemDto item)
    {
        var jf = App.Jellyfin;
        TitleText.Text = item.Name;
        Poster.ImageSource = Controls.UrlToImageConverter.Load(jf.PrimaryImage(item, 480));
        Backdrop.ImageSource = Controls.UrlToImageConverter.Load(jf.BackdropImage(item, 1280));

        // Only the facts there are.
        var meta = new System.Collections.Generic.List<string>();
        if (item.ProductionYear is { } year)
        {
            meta.Add(year.ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        if (item.RunTimeTicks is > 0)
        {
            meta.Add(Length(System.TimeSpan.FromTicks(item.RunTimeTicks.Value)));
        }
        if (!string.IsNullOrWhiteSpace(item.OfficialRating))
        {
            meta.Add(item.OfficialRating!);
        }
        if (item.CommunityRating is { } rating)
        {
            meta.Add("★ " + rating.ToString("0.0", System.Globalization.CultureInfo.CurrentCulture));
        }
        if (item.UserData?.Played == true)
        {
            meta.Add("✔ Watched");
        }
        MetaText.Text = string.Join("   ·   ", meta);
        GenresText.Text = item.Genres is { Count: > 0 } g ? string.Join(" · ", g) : "";
        OverviewText.Text = string.IsNullOrWhiteSpace(item.Overview) ? "" : item.Overview;

        long position = item.UserData?.PlaybackPositionTicks ?? 0;
        // Resume is offered for any saved position when the runtime is unknown; with a known
        // runtime it stops at 95%, so 96 minutes into a 100-minute film gives Play only.
        bool hasResume = position > 0 && (item.RunTimeTicks is not { } total || position < total * 0.95);
        ResumeButton.Visibility = hasResume ? Visibility.Visible : Visibility.Collapsed;
        // The text is set even when the button is hidden, so it always matches the item's current
        // position.
        ResumeText.Text = "  Continue from " + Clock(System.TimeSpan.FromTicks(position));
        // "Continue from X" is what they came for, so that is the obvious one then.
        PlayText.Text = hasResume ? "  Play from the start" : "  Play";
        PlayButton.Background = (System.Windows.Media.Brush)FindResource(hasResume ? "BlueBrush" : "GoBrush");

        FavouriteButton.Visibility = Features.Favourites ? Visibility.Visible : Visibility.Collapsed;
        bool favourite = item.UserData?.IsFavorite == true;
        FavouriteGlyph.Text = favourite ? "\uEB52" : "\uEB51";
        FavouriteText.Text = favourite ? "  Remove from favourites" : "  Add to favourites";

        WatchedButton.Visibility = Features.MarkWatched ? Visibility.Visible : Visibility.Collapsed;
        WatchedText.Text = item.UserData?.Played == true ? "  Mark as not watched" : "  Mark as watched";
    }

    private void Resume_Click(object sender, RoutedEventArgs e)
        => App.Shell.Navigate(new PlayerPage(_item, resume: true));

    private void Play_Click(object sender, RoutedEventArgs e)
        => App.Shell.Navigate(new PlayerPage(_item, resume: false));

    private async void Favourite_Click(object sender, RoutedEventArgs e)
    {
        // The ??= gives the toggle a local UserData to flip; the request sends the negated current
        // value, and onSuccess flips that same object.
        var data = _item.UserData ??= new UserItemData();
        await Change(() => App.Jellyfin.SetFavouriteAsync(App.Settings.UserId, _item.Id, !data.IsFavorite),
                     onSuccess: () => data.IsFavorite = !data.IsFavorite);
    }

    private async void Watched_Click(object sender, RoutedEventArgs e)
    {
        var data = _item.UserData ??= new UserItemData();
        // Clearing the local position means Show hides "Continue from" after the change, whichever
        // way it went.
        await Change(() => App.Jellyfin.SetWatchedAsync(App.Settings.UserId, _item.Id, !data.Played),
                     onSuccess: () => { data.Played = !data.Played; data.PlaybackPositionTicks = 0; });
    }

    private async System.Threading.Tasks.Task Change(System.Func<System.Threading.Tasks.Task> send, System.Action onSuccess)
    {
        StatusText.Visibility = Visibility.Collapsed;
        // Disabling the whole page stops a second click from sending the same toggle again before
        // the first one's local flag has flipped.
        IsEnabled = false;
        try
        {
            await send();
            // Runs only once the send has finished, so a failed request leaves the local state
            // unchanged and the buttons keep their old text.
            onSuccess();
            Show(_item);
        }
        catch (System.Exception ex)
        {
            Log.Error("Could not save change to Jellyfin", ex);
            StatusText.Text = "That didn't work. Please try again in a moment.";
            StatusText.Visibility = Visibility.Visible;
        }
        finally
        {
            IsEnabled = true;
        }
    }

    /// <summary>
    /// Whole hours are truncated, so 90 minutes gives "1 h 30 min"; anything under a minute shows
    /// "1 min" because of the Max.
    /// </summary>
    internal static string Length(System.TimeSpan t)
        => t.TotalHours >= 1 ? $"{(int)t.TotalHours} h {t.Minutes} min" : $"{System.Math.Max(1, t.Minutes)} min";

    /// <summary>
    /// Gives "1:05:07" for an hour or more and "4:09" below that, with no leading hour.
    /// </summary>
    private static string Clock(System.TimeSpan t)
        => t.TotalHours >= 1 ? t.ToString(@"h\:mm\:ss") : t.ToString(@"m\:ss");
}
