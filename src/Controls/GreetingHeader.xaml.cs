/*
 * Draws the start screen's top bar: a time-of-day greeting with the viewer's name and photo,
 * buttons shown only when a setting or feature allows them, and an update banner. The banner
 * follows Updater.StatusChanged only while the control is loaded. Refresh is never called from
 * inside this class, so whoever hosts it must call Refresh to redraw the greeting and buttons from
 * App.Settings.
 */
using System.Windows;
using Thirai.Services;
using Thirai.Views;

namespace Thirai.Controls;

public partial class GreetingHeader
{
    public GreetingHeader()
    {
        InitializeComponent();
        // Drawing once on load shows a pending update at once; unhooking on Unloaded keeps the
        // static event from holding on to a header that is gone.
        Loaded += (_, _) => { Updater.StatusChanged += ShowUpdate; ShowUpdate(); };
        Unloaded += (_, _) => Updater.StatusChanged -= ShowUpdate;
    }

    private void ShowUpdate()
    {
        UpdateBanner.Visibility = Updater.ShowBanner ? Visibility.Visible : Visibility.Collapsed;
        // When hidden, the texts keep their old values; they are rewritten the next time the
        // banner shows.
        if (!Updater.ShowBanner) return;
        UpdateText.Text = Updater.IsRepair
            ? "Part of Thirai needs repairing. It only takes a minute."
            : $"A new version of Thirai is available (version {Updater.Available}).";
        UpdateNowButton.Content = Updater.IsRepair ? "Repair now" : "Install now";
        // A repair offers no "later" button, so it cannot be put off from here.
        UpdateLaterButton.Visibility = Updater.IsRepair ? Visibility.Collapsed : Visibility.Visible;
    }

    private void UpdateNow_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        Log.Info("Update: \"Install now\" chosen on the start screen");
        App.Shell.Navigate(new UpdatePage());
    }

    private void UpdateLater_Click(object sender, System.Windows.RoutedEventArgs e) => Updater.NotNow();

    public void Refresh()
    {
        var s = App.Settings;
        GreetingText.Text = GreetingWord() + ", " + DisplayName() + "!";
        var bmp = PhotoStore.Load(s.ViewerPhoto, 300);
        PhotoBrush.ImageSource = bmp;
        // PhotoStore.Load giving null, with no photo or none that loads, collapses the circle.
        Photo.Visibility = bmp == null ? Visibility.Collapsed : Visibility.Visible;
        HelpButton.Visibility = s.HelpContacts.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        SearchButton.Visibility = Features.Search ? Visibility.Visible : Visibility.Collapsed;
        SettingsButton.Visibility = Features.SettingsButton ? Visibility.Visible : Visibility.Collapsed;
        // The exit choice hides here too, not only in the settings: a switch that changes
        // nothing is the worst kind to leave on show.
        ExitButton.Visibility = s.Fullscreen && s.EffectiveExit == Models.ExitOption.Button
            ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Exit_Click(object sender, System.Windows.RoutedEventArgs e)
        => App.Shell.Navigate(new ExitPage());

    private void Help_Click(object sender, System.Windows.RoutedEventArgs e)
        => App.Shell.Navigate(new HelpPage());

    private void Search_Click(object sender, System.Windows.RoutedEventArgs e)
        => App.Shell.Navigate(new SearchPage());

    private void Settings_Click(object sender, System.Windows.RoutedEventArgs e)
        => App.Shell.OpenAdmin();

    private static string DisplayName()
    {
        string name = App.Settings.GreetingName;
        // A blank greeting name falls back to the user name, then to "friend"; "  ana " becomes
        // "Ana".
        if (string.IsNullOrWhiteSpace(name)) name = App.Settings.UserName ?? "";
        name = name.Trim();
        return name.Length == 0
            ? "friend"
            : char.ToUpper(name[0], System.Globalization.CultureInfo.CurrentCulture) + name[1..];
    }

    private static string GreetingWord()
    {
        int hour = DateTime.Now.Hour;
        // Hours 0–11 give morning, 12–16 afternoon, 17–23 evening, so 16:59 is still afternoon.
        return hour < 12 ? "Good morning" : hour < 17 ? "Good afternoon" : "Good evening";
    }
}
