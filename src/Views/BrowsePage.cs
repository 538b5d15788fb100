using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Thirai.Models;
using Thirai.Services;

namespace Thirai.Views;

/// <summary>
/// A grid of things - a library's items, or the "All" page.
/// Started directly, it becomes the Home page: greeting, Continue Watching, then everything.
/// </summary>
public partial class BrowsePage : UserControl, IPage
{
    private readonly BaseItemDto _parent;
    private readonly bool _isStart;
    private bool _loaded;
    private ItemSort _sort;

    public BrowsePage(BaseItemDto parent, bool isStart = false)
    {
        InitializeComponent();
        _parent = parent;
        _isStart = isStart;
        Header.Title = parent.Name;
        if (isStart)
        {
            Header.Visibility = System.Windows.Visibility.Collapsed;
            Greeting.Visibility = System.Windows.Visibility.Visible;
            AllTitle.Text = parent.Name;
        }
    }

    public static BrowsePage ForStartLibrary(string id, string name)
        => new(new BaseItemDto { Id = id, Name = name ?? "", Type = "CollectionFolder", IsFolder = true }, isStart: true);

    public async void OnShown()
    {
        // The Home page refreshes its greeting and reloads on every visit, so Continue Watching
        // stays current; other pages load once.
        if (_isStart)
        {
            Greeting.Refresh();
        }
        if (_loaded && !_isStart)
        {
            return;
        }
        // Set before the await, so a sort click during the first load starts a load with the new
        // sort; the older load then drops its result.
        _loaded = true;

        // Sorting is an extra, not a setting.
        SortBar.Visibility = Features.Sorting ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        await LoadAsync();
    }

    /// <summary>
    /// Fires for each checked radio; an unknown tag or the sort already in use does nothing.
    /// </summary>
    private async void Sort_Checked(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is not RadioButton { Tag: string tag } || !System.Enum.TryParse(tag, out ItemSort wanted) || wanted == _sort)
        {
            return;
        }
        _sort = wanted;
        // Before the first show, only the choice is kept; OnShown loads with it.
        if (_loaded)
        {
            await LoadAsync();
        }
    }

    private async System.Threading.Tasks.Task LoadAsync()
    {
        var s = App.Settings;
        var jf = App.Jellyfin;
        try
        {
            var sort = _sort;
            var items = jf.GetChildrenAsync(s.UserId, _parent.Id, sort);
            // Continue Watching is fetched only for Home, and only when the setting allows it;
            // otherwise an empty list stands in so both can be awaited together.
            var resume = _isStart && s.ShowContinueWatching
                ? jf.GetResumeAsync(s.UserId, 8, _parent.Id)
                : System.Threading.Tasks.Task.FromResult(new System.Collections.Generic.List<BaseItemDto>());
            // Both requests run at once; either failing sends the whole page to the message
            // screen.
            await System.Threading.Tasks.Task.WhenAll(items, resume);
            // A sort chosen meanwhile has its own load, whose result must not be overwritten.
            if (sort != _sort)
            {
                return;
            }

            List.ItemsSource = items.Result.Select(i => TileFactory.Item(i, jf)).ToList();
            ResumeList.ItemsSource = resume.Result.Select(i => TileFactory.Resume(i, jf)).ToList();
            ResumeSection.Visibility = resume.Result.Count > 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
            EmptyText.Visibility = items.Result.Count == 0 ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        }
        catch (System.Exception ex)
        {
            Log.Error($"Could not open {_parent.Name}", ex);
            // A sign-in failure means setup is needed; anything else is treated as a connection
            // problem.
            App.Shell.Reset(new MessagePage(ex is JellyfinAuthException
                ? MessageKind.NeedsSetup
                : MessageKind.Offline));
        }
        finally
        {
            LoadingDots.Visibility = System.Windows.Visibility.Collapsed;
        }
    }

    private void Tile_Click(object sender, System.Windows.RoutedEventArgs e) => Open.FromClick(e);
    private void Resume_Click(object sender, System.Windows.RoutedEventArgs e) => Open.ResumeFromClick(e);
}
