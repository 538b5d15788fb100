/*
 * Runs a search only after typing pauses, and keeps only the newest search's results. Each text
 * change restarts a 450 ms timer. When the timer ticks, SearchAsync cancels the previous search
 * and starts a new one with its own token source, stored in _running. A search whose token was
 * cancelled leaves the results alone. Only the search that still owns _running hides the loading
 * dots. Hiding the page stops the timer and cancels the search in flight.
 */
using System.Linq;
using System.Threading;
using System.Windows.Input;
using System.Windows.Threading;
using Thirai.Controls;
using Thirai.Models;
using Thirai.Services;

namespace Thirai.Views;

/// <summary>The search page: type, and results appear. Waits for you to pause typing.</summary>
public partial class SearchPage : IPage
{
    /// <summary>
    /// Debounce delay: every keystroke pushes the search back by this much.
    /// </summary>
    private readonly DispatcherTimer _typingPause = new() { Interval = TimeSpan.FromMilliseconds(450) };
    private CancellationTokenSource? _running;

    public SearchPage()
    {
        InitializeComponent();
        // The timer stops itself first, so one pause runs one search instead of one search every
        // 450 ms.
        _typingPause.Tick += async (_, _) =>
        {
            _typingPause.Stop();
            await SearchAsync();
        };
    }

    /// <summary>
    /// Queued at Input priority so the focus lands after the page has finished showing.
    /// </summary>
    public void OnShown()
        => Dispatcher.BeginInvoke(() => Keyboard.Focus(Query), DispatcherPriority.Input);

    public void OnHidden()
    {
        _typingPause.Stop();
        _running?.Cancel();
    }

    private void Query_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        Hint.Visibility = Query.Text.Length == 0
            ? System.Windows.Visibility.Visible
            : System.Windows.Visibility.Collapsed;

        // Stop then Start restarts the countdown. Typing "ab" within 450 ms gives a single search,
        // for "ab".
        _typingPause.Stop();
        _typingPause.Start();
    }

    private async Task SearchAsync()
    {
        _running?.Cancel();

        var term = Query.Text.Trim();
        // One visible character, such as " a " trimmed to "a", clears the results rather than
        // querying.
        if (term.Length < 2)
        {
            Results.ItemsSource = null;
            EmptyText.Visibility = System.Windows.Visibility.Collapsed;
            return;
        }

        // The local cts keeps this search's own token after a later search replaces _running.
        var cts = _running = new CancellationTokenSource();
        LoadingDots.Visibility = System.Windows.Visibility.Visible;
        EmptyText.Visibility = System.Windows.Visibility.Collapsed;

        try
        {
            List<BaseItemDto> found;
            try
            {
                var jellyfin = App.Jellyfin;
                found = await jellyfin.SearchAsync(App.Settings.UserId!, term, cts.Token);

                // A newer search may have started during the await, so its results must not be
                // overwritten.
                if (cts.IsCancellationRequested)
                    return;

                Results.ItemsSource = found.Select(i => TileFactory.Item(i, jellyfin)).ToList();

                if (found.Count == 0)
                {
                    EmptyText.Text = "Nothing found for \"" + term + "\".\nTry fewer letters.";
                    EmptyText.Visibility = System.Windows.Visibility.Visible;
                }
            }
            catch (OperationCanceledException)
            {
                // A cancelled search ends silently; its replacement owns the display.
                return;
            }
            catch (Exception exception)
            {
                Log.Error("Search failed", exception);
                EmptyText.Text = "Search isn't working right now.";
                EmptyText.Visibility = System.Windows.Visibility.Visible;
                return;
            }
        }
        finally
        {
            // An older search finishing late must not hide dots that a newer search is still
            // showing.
            if (ReferenceEquals(_running, cts))
                LoadingDots.Visibility = System.Windows.Visibility.Collapsed;
        }
    }

    private void Tile_Click(object sender, System.Windows.RoutedEventArgs e) => Open.FromClick(e);
}
