/*
 * Asks whether to close the app, showing thumbs in Simple mode and plain buttons otherwise. A
 * 20-second timer starts when the page is shown, goes back by itself if nobody answers, and stops
 * when the page is hidden or Yes is pressed. Only Yes sets AllowExit and shuts the application
 * down.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Thirai.Models;

namespace Thirai.Views;

/// <summary>Closing Thirai.</summary>
public partial class ExitPage : UserControl, IPage
{
    private readonly DispatcherTimer _giveUp = new() { Interval = System.TimeSpan.FromSeconds(20) };

    public ExitPage()
    {
        InitializeComponent();
        bool simple = App.Settings.Mode == ViewerMode.Simple;
        ThumbsPanel.Visibility = simple ? Visibility.Visible : Visibility.Collapsed;
        ButtonsPanel.Visibility = simple ? Visibility.Collapsed : Visibility.Visible;
        SubText.Text = simple ? "Yes to close, No to keep watching." : "You can open it again any time.";
        _giveUp.Tick += (_, _) => { _giveUp.Stop(); App.Shell.Back(); };
    }

    public void OnShown()
    {
        _giveUp.Start();
        // Focus starts on the keep-watching choice of the visible panel, so an accidental press
        // does not close the app.
        Control safe = ThumbsPanel.Visibility == Visibility.Visible ? ThumbsNo : StayButton;
        // Queued at Input priority instead of focusing directly inside OnShown.
        Dispatcher.BeginInvoke(() => safe.Focus(), DispatcherPriority.Input);
    }

    public void OnHidden() => _giveUp.Stop();

    public bool HandleKey(KeyEventArgs e)
    {
        if (e.Key == Key.Back || e.Key == Key.Escape || e.Key == Key.BrowserBack)
        {
            App.Shell.Back();
            return true;
        }
        return false;
    }

    private void No_Click(object sender, RoutedEventArgs e) => App.Shell.Back();

    private void Yes_Click(object sender, RoutedEventArgs e)
    {
        _giveUp.Stop();
        App.AllowExit = true;
        System.Windows.Application.Current.Shutdown();
    }
}
