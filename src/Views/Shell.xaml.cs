using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using Thirai.Models;
using Thirai.Services;

namespace Thirai.Views;

/// <summary>The one window: shows one page at a time and remembers the pages behind it.</summary>
public partial class Shell : Window
{
    private readonly Stack<IPage> _behind = new();
    private bool? _fullscreen;

    public Shell()
    {
        InitializeComponent();
        // Raw input needs the window's handle, which exists from here on.
        SourceInitialized += (_, _) => RealInput.Start(this);
    }

    /// <summary>The page on screen.</summary>
    public IPage? Current { get; private set; }

    public bool CanGoBack => _behind.Count > 0;

    /// <summary>Opens a page in front of the current one.</summary>
    public void Navigate(IPage page)
    {
        if (Current is not null) _behind.Push(Current);
        Show(page);
    }

    /// <summary>Swaps the page on screen; the pages behind it stay.</summary>
    public void Replace(IPage page) => Show(page);

    /// <summary>Shows a page with nothing behind it.</summary>
    public void Reset(IPage page)
    {
        _behind.Clear();
        Show(page);
    }

    /// <summary>The page before; at the bottom, the exit page unless the exit is locked.</summary>
    public void Back()
    {
        if (_behind.TryPop(out var previous))
            Show(previous);
        else
            OfferExit();
    }

    /// <summary>The exit page, unless the exit is locked or the page is already on screen.</summary>
    private void OfferExit()
    {
        if (App.Settings.EffectiveExit != ExitOption.Locked && Current is not ExitPage)
            Navigate(new ExitPage());
    }

    public void Home() => GoToStart();

    /// <summary>The start page: a first PIN, the set-up notice, a pinned library, or Home.</summary>
    public void GoToStart()
    {
        var s = App.Settings;
        if (!s.HasPin)
            Reset(new PinPage(PinMode.Create, () => Replace(new AdminPage(firstRun: true))));
        else if (!s.IsLinked || App.Jellyfin is null)
            Reset(new MessagePage(MessageKind.NeedsSetup));
        else if (!string.IsNullOrEmpty(s.StartLibraryId))
            Reset(BrowsePage.ForStartLibrary(s.StartLibraryId, s.StartLibraryName ?? ""));
        else
            Reset(new HomePage());
    }

    /// <summary>The settings, behind the PIN (a new one is made when there is none yet).</summary>
    public void OpenAdmin() =>
        Navigate(new PinPage(App.Settings.HasPin ? PinMode.Verify : PinMode.Create,
            () => Replace(new AdminPage(firstRun: false))));

    /// <summary>Full screen or a window, as the settings say, and the pages' zoom.</summary>
    public void ApplyWindowMode()
    {
        var s = App.Settings;
        var fullscreen = s.Fullscreen || (Current is PlayerPage && s.FullscreenWhileWatching);
        // Only a change is applied, so a window the viewer sized keeps its size between pages.
        if (fullscreen != _fullscreen)
        {
            _fullscreen = fullscreen;
            // Leaving Maximized first lets the borderless window cover the taskbar.
            WindowState = WindowState.Normal;
            WindowStyle = fullscreen ? WindowStyle.None : WindowStyle.SingleBorderWindow;
            ResizeMode = fullscreen ? ResizeMode.NoResize : ResizeMode.CanResize;
            if (fullscreen) WindowState = WindowState.Maximized;
        }
        Zoom.ScaleX = Zoom.ScaleY = Features.Scale;
    }

    private void Show(IPage page)
    {
        // The player may not start now: the reason's page stands in its place.
        if (page is PlayerPage && ScreenTime.Blocked() is { } reason)
            page = new TimeUpPage(reason);

        Current?.OnHidden();
        Current = page;
        Host.Content = page;
        ApplyWindowMode();
        page.OnShown();
    }

    private void Window_KeyDown(object sender, KeyEventArgs e)
    {
        if (Current?.HandleKey(e) == true)
        {
            e.Handled = true;
        }
        else if (e.Key is Key.Escape or Key.Back or Key.BrowserBack)
        {
            Back();
            e.Handled = true;
        }
    }

    private void Window_Closing(object? sender, CancelEventArgs e)
    {
        if (App.AllowExit) return;
        e.Cancel = true;
        OfferExit();
    }
}
