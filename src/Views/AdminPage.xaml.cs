/*
 * Runs the settings page: the first time it is shown it copies every option from App.Settings into
 * the controls, lets the visitor preview looks and link a Jellyfin profile, and writes everything
 * back only when Save passes its checks. Linking and library access use short-lived admin sessions
 * held in _adminSession and _accessSession, which are logged out when their step ends or the page
 * is hidden. Server steps go through Run, which disables the page and turns exceptions into status
 * text. Look choices for each mode are kept in three dictionaries keyed by ViewerMode, so
 * switching modes keeps each mode's picks until Save copies them into settings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Shapes;
using Thirai.Models;
using Thirai.Services;

namespace Thirai.Views;

/// <summary>
/// The settings page: connection, viewer and look, libraries, watching, screen time, help contacts,
/// window and removal options, saved together with the Save button.
/// </summary>
public partial class AdminPage : UserControl, IPage
{
    /// <summary>
    /// Set once in the constructor. OnShown reads it only on the first showing, to show the welcome
    /// text.
    /// </summary>
    private readonly bool _firstRun;
    /// <summary>
    /// Guards OnShown so controls are filled from settings only once. Later showings, such as
    /// coming back from PinPage, only preview the theme again, so unsaved edits on the page
    /// survive.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// True only after LoadLibrariesAsync has filled LibraryChecks. Save writes the hidden
    /// libraries and the start library only when this is true, so a load that never succeeded can't
    /// overwrite the saved choices.
    /// </summary>
    private bool _librariesLoaded;
    /// <summary>
    /// Admin session that lives from AdminSignIn_Click until linking, cancelling or hiding the
    /// page. EndAdminSession clears it and logs it out in the background.
    /// </summary>
    private JellyfinClient? _adminSession;
    /// <summary>
    /// Separate admin session used only for editing library access. It is created with its own
    /// device id suffix and ended by EndAccessSession.
    /// </summary>
    private JellyfinClient? _accessSession;
    /// <summary>
    /// OpenDirectCheck is set from the saved start library only on the first successful library
    /// load. Later reloads, after linking or changing access, keep whatever the visitor ticked.
    /// </summary>
    private bool _startChoiceLoaded;
    /// <summary>
    /// Photo file name waiting to be saved. It reaches S.ViewerPhoto only on Save.
    /// </summary>
    private string? _viewerPhoto;
    /// <summary>
    /// Number of contact rows shown. Only the first three saved contacts are loaded, and Save
    /// rebuilds the whole list from these rows.
    /// </summary>
    private const int ContactSlots = 3;
    private readonly List<ContactEditor> _contacts = [];
    /// <summary>
    /// Pending accent, zoom and background for each mode. BuildModeOptions fills them from
    /// settings, chip picks change them, and Save copies all of them back.
    /// </summary>
    private readonly Dictionary<ViewerMode, string> _accents = [];
    private readonly Dictionary<ViewerMode, int> _zooms = [];
    private readonly Dictionary<ViewerMode, string> _backgrounds = [];
    /// <summary>
    /// The linked profile's own libraries from the last successful load. ShowAllLibraries_Click
    /// uses it to pre-tick boxes, and ApplyAccess_Click compares against it to list what is added
    /// or removed.
    /// </summary>
    private List<BaseItemDto> _viewerLibraries = [];
    /// <summary>
    /// False while OnShown ticks the saved mode. Mode_Checked returns early until then, so loading
    /// the page doesn't replace saved options with the mode's recommendations.
    /// </summary>
    private bool _modeReady;
    /// <summary>
    /// True while RefreshModeOptions ticks chips from code. Chip handlers then skip onPick, so a
    /// programmatic tick is not taken as the visitor's pick.
    /// </summary>
    private bool _syncingModeOptions;

    // Ready-made watch-time limits. DailyLimitMinutes keeps whatever non-preset amount an installer
    // (or an earlier version) typed in, and shows it as its own choice instead of losing it.
    private static readonly (int Minutes, string Name)[] Limits =
    [
        (0, "No daily limit"), (30, "30 min"), (60, "1 hour"), (90, "1½ hours"), (120, "2 hours"),
        (180, "3 hours"), (240, "4 hours"), (300, "5 hours"), (360, "6 hours"), (480, "8 hours"),
    ];

    /// <summary>One help-contact row on this page.</summary>
    public sealed class ContactEditor : INotifyPropertyChanged
    {
        public string Name { get; set; } = "";
        public string Phone { get; set; } = "";

        /// <summary>
        /// Only PhotoFile raises PropertyChanged. Its setter also raises it for Preview, so a bound
        /// image reloads through PhotoStore.Load when a photo is picked or removed. Name and Phone
        /// raise nothing.
        /// </summary>
        private string? _photoFile;
        /// <summary>The stored file name, or null for none.</summary>
        public string? PhotoFile
        {
            get => _photoFile;
            set { _photoFile = value; Changed(); Changed(nameof(Preview)); }
        }

        /// <summary>The photo for display; null falls back to an icon in the picker.</summary>
        public ImageSource? Preview => PhotoStore.Load(_photoFile, 200);

        /// <summary>True when nothing has been typed in this slot.</summary>
        public bool IsEmpty => string.IsNullOrWhiteSpace(Name) && string.IsNullOrWhiteSpace(Phone) && PhotoFile is null;

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// CallerMemberName supplies the calling property's name. PhotoFile's setter passes
        /// nameof(Preview) explicitly for the second notification.
        /// </summary>
        private void Changed([CallerMemberName] string? name = null) => PropertyChanged?.Invoke(this, new(name));
    }

    /// <summary>
    /// Fills only the fixed About texts. Settings are read later, in OnShown, so building the page
    /// does not read App.Settings here.
    /// </summary>
    public AdminPage(bool firstRun)
    {
        InitializeComponent();
        _firstRun = firstRun;
        ProductText.Text = "Thirai";
        TaglineText.Text = "Jellyfin client";
        VersionText.Text = "Version " + About.Version;
        WebsiteLink.NavigateUri = About.WebsiteUrl;
        CopyrightText.Text = About.Copyright;
        PoweredByText.Text = "ValvoRio";
        PoweredByLink.NavigateUri = About.PoweredByUrl;
        DeveloperText.Text = "SelveDor";
        DeveloperLink.NavigateUri = About.DeveloperUrl;
    }

    /// <summary>
    /// The page writes straight into this live settings object. It calls App.Store.Save to store
    /// those changes.
    /// </summary>
    private static AppSettings S => App.Settings;

    /// <summary>
    /// Runs every time the page appears. The update status is wired on every showing, but the
    /// controls are filled from settings only the first time.
    /// </summary>
    public void OnShown()
    {
        // Unsubscribing first means repeated showings never attach ShowUpdateStatus twice.
        // OnHidden detaches it again.
        Updater.StatusChanged -= ShowUpdateStatus;
        Updater.StatusChanged += ShowUpdateStatus;
        ShowUpdateStatus();

        if (_initialized)
        {
            PreviewTheme();   // coming back from picking a profile
            return;
        }
        _initialized = true;

        if (_firstRun)
        {
            IntroText.Text = "Welcome! Fill in 1. Connection and 2. Viewer & look, then press Save at the bottom. Everything else can be changed later.";
            IntroText.Visibility = Visibility.Visible;
        }

        // Three ways of browsing (section 2). The ready-made choices start out matching whichever
        // mode is selected.
        BuildModeOptions();
        (S.Mode == ViewerMode.Easy ? ModeEasy : S.Mode == ViewerMode.Full ? ModeFull : ModeSimple)
            .IsChecked = true;
        // Ticking the mode radio above fires Mode_Checked, which returns early because _modeReady
        // is still false. So the saved full-screen and watching options below are loaded as they
        // are, not replaced by recommendations.
        RefreshModeOptions();
        _modeReady = true;

        ServerBox.Text = S.ServerUrl ?? "";
        // When no greeting was saved, the linked user name is used; otherwise the box stays empty.
        GreetingBox.Text = S.GreetingName ?? S.UserName ?? "";
        ShowResumeCheck.IsChecked = S.ShowContinueWatching;
        ShowFavoritesCheck.IsChecked = S.ShowFavorites;

        FullscreenCheck.IsChecked = S.Fullscreen;
        OpeningCheck.IsChecked = S.ShowOpening;
        OpeningSoundCheck.IsChecked = S.OpeningSound;
        CheckForUpdatesCheck.IsChecked = S.CheckForUpdates;
        VideoFullscreenCheck.IsChecked = S.FullscreenWhileWatching;
        (S.Exit == ExitOption.NoButton ? ExitNoButtonChoice
            : S.Exit == ExitOption.Locked ? ExitLockedChoice : ExitButtonChoice).IsChecked = true;
        RememberCheck.IsChecked = S.RememberProgress;
        AutoNextCheck.IsChecked = S.AutoPlayNextEpisode;
        (S.Subtitles == SubtitleChoice.Off ? SubsOff
            : S.Subtitles == SubtitleChoice.On ? SubsOn : SubsAsVideo).IsChecked = true;
        SubLanguageBox.Text = S.SubtitleLanguage ?? "";
        SimpleSubsButtonCheck.IsChecked = S.SimpleSubtitleButton;

        // Fills the screen-time controls and attaches their handlers. It runs once, because
        // OnShown is guarded by _initialized.
        LoadScreenTime();

        // Ask Windows itself, which catches a shortcut that's gone.
        StartupCheck.IsChecked = SafeGet(() => WindowsIntegration.StartsWithWindows);

        _viewerPhoto = S.ViewerPhoto;
        ViewerPhotoPreview.ImageSource = PhotoStore.Load(_viewerPhoto, 200);

        // Always builds exactly ContactSlots rows, with saved contacts filling the first ones in
        // order. For example, two saved contacts give two filled rows and one blank row.
        for (var i = 0; i < ContactSlots; i++)
        {
            var contact = i < S.HelpContacts.Count ? S.HelpContacts[i] : null;
            _contacts.Add(new ContactEditor
            {
                Name = contact?.Name ?? "", Phone = contact?.Phone ?? "", PhotoFile = contact?.Photo,
            });
        }
        ContactEditors.ItemsSource = _contacts;

        UpdateLinkStatus();
        // Started without awaiting. It returns at once when no client or user id is linked;
        // otherwise it fills the library boxes when the server answers.
        _ = LoadLibrariesAsync();   // connects automatically by itself

        // The network is searched automatically only when no address is saved. Quiet mode leaves
        // the status empty if nothing answers.
        if (string.IsNullOrEmpty(S.ServerUrl))
            _ = DiscoverAsync(quiet: true);
    }

    /// <summary>
    /// Ends both admin sessions, so leaving the page never keeps an admin token alive in this
    /// object.
    /// </summary>
    public void OnHidden()
    {
        Updater.StatusChanged -= ShowUpdateStatus;
        EndAdminSession();
        EndAccessSession();

        // Navigating away reverts any previewed theme to the saved one.
        Themes.ApplySaved(S);
    }

    /// <summary>Slips to the chosen section, a little above its heading.</summary>
    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        // Each menu button carries the x:Name of its section in Tag, and FindName resolves it. A
        // button without a string Tag, or a name with no element, does nothing.
        if (sender is not FrameworkElement { Tag: string name } || FindName(name) is not FrameworkElement target) return;
        // The section's top, measured relative to the Sections panel, is the scroll offset that
        // brings it to the top. Eight pixels are subtracted and the result is clamped at 0; for
        // example, a heading at Y=400 scrolls to 392.
        var position = target.TransformToAncestor(Sections).Transform(new Point(0, 0));
        Scroller.ScrollToVerticalOffset(Math.Max(0, position.Y - 8));
    }

    /// <summary>Keeps the overview in step with where the visitor is reading.</summary>
    private void Scroller_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        // Walks the menu in order and keeps the last visible section whose top, less 40 pixels of
        // slack, is at or above the current offset. Later matches overwrite earlier ones, so the
        // entry chosen is the last one reached.
        RadioButton? current = null;
        foreach (var nav in SectionMenu.Children.OfType<RadioButton>())
        {
            // Sections that are hidden, or whose Tag names no element, are skipped, so collapsed
            // sections are never highlighted.
            if (FindName((string)nav.Tag) is not FrameworkElement target || !target.IsVisible) continue;
            if (target.TransformToAncestor(Sections).Transform(new Point(0, 0)).Y - 40 <= Scroller.VerticalOffset)
                current = nav;
        }
        // Within 2 pixels of the bottom the last menu entry is forced. A short final section may
        // never reach the top of the viewport.
        if (Scroller.VerticalOffset >= Scroller.ScrollableHeight - 2)   // at the bottom: Removal
            current = SectionMenu.Children.OfType<RadioButton>().Last();

        (current ?? SectionMenu.Children.OfType<RadioButton>().First()).IsChecked = true;
    }

    /// <summary>The browsing style under the green tick in section 2.</summary>
    private ViewerMode SelectedMode =>
        ModeFull.IsChecked == true ? ViewerMode.Full
        : ModeEasy.IsChecked == true ? ViewerMode.Easy : ViewerMode.Simple;

    /// <summary>Backgrounds combine with a colour in Easy and Full modes; Simple mode has none.</summary>
    private string CurrentAccent => _accents.GetValueOrDefault(SelectedMode, Themes.DefaultAccent(SelectedMode));
    /// <summary>
    /// Falls back to the mode's default background when nothing is stored for the selected mode.
    /// </summary>
    private string CurrentBackground => _backgrounds.GetValueOrDefault(SelectedMode, Themes.DefaultBackground(SelectedMode));

    /// <summary>Builds the ready-made-look rows (styled as "Chip" buttons).</summary>
    private void BuildModeOptions()
    {
        // Saved names are checked against Themes. A name with no matching known entry is replaced
        // by the mode's default, so chips and preview always get a known name.
        foreach (var mode in new[] { ViewerMode.Simple, ViewerMode.Easy, ViewerMode.Full })
        {
            _accents[mode] = Themes.IsKnownAccent(S.AccentFor(mode)) ? S.AccentFor(mode) : Themes.DefaultAccent(mode);
            var saved = S.BackgroundFor(mode);
            // Simple mode is checked against its own theme list; Easy and Full are checked against
            // the browsing backgrounds.
            var known = mode == ViewerMode.Simple ? Themes.IsKnownSimpleTheme(saved) : Themes.IsKnownBackground(saved);
            _backgrounds[mode] = known ? saved : Themes.DefaultBackground(mode);
        }
        // Zooms are taken as stored, without checking. RefreshModeOptions later snaps each to the
        // nearest step only for ticking the chip, not in the dictionary.
        _zooms[ViewerMode.Simple] = S.SimpleZoomPercent;
        _zooms[ViewerMode.Easy] = S.EasyZoomPercent;
        _zooms[ViewerMode.Full] = S.FullZoomPercent;

        // Each row's chips become its ItemsSource. RefreshModeOptions later walks these same lists
        // as RadioButtons. Simple theme chips always write the Simple entry, while background and
        // accent chips write the entry of whichever mode is selected when they are picked.
        SimpleThemeChoices.ItemsSource = Themes.SimpleThemes.Select(t => Chip(
                Swatch(t.Name, t.Colours), t.Name, "SimpleTheme", () => { _backgrounds[ViewerMode.Simple] = t.Name; PreviewTheme(); }))
            .ToList();
        BackgroundChoices.ItemsSource = Themes.Backgrounds.Select(b => Chip(
                Swatch(b.Name, [Themes.Hex(b.Bg)], Themes.Hex(b.Secondary)),
                b.Name, "Background", () => { _backgrounds[SelectedMode] = b.Name; PreviewTheme(); }))
            .ToList();
        AccentChoices.ItemsSource = Themes.Accents.Select(a => Chip(
                Swatch(a.Name, [a.Colour]), a.Name, "Accent", () => { _accents[SelectedMode] = a.Name; PreviewTheme(); }))
            .ToList();
        // Zoom chips carry their step index in Tag, not a percentage. The percentage is looked up
        // for the selected mode when a chip is picked, so one chip stores a different value in
        // each mode. Zoom picks don't call PreviewTheme.
        ZoomChoices.ItemsSource = Features.ZoomNames.Select((name, step) => Chip(
                name, step, "Zoom", () => _zooms[SelectedMode] = Features.ZoomSteps(SelectedMode)[step]))
            .ToList();
    }

    /// <summary>
    /// Every chip uses the Chip style, and GroupName makes each row choose one at a time. onPick
    /// runs only for ticks made while _syncingModeOptions is false.
    /// </summary>
    private RadioButton Chip(object content, object tag, string group, Action onPick)
    {
        var chip = new RadioButton { Content = content, Tag = tag, GroupName = group, Style = (Style)FindResource("Chip") };
        chip.Checked += (_, _) => { if (!_syncingModeOptions) onPick(); };
        return chip;
    }

    /// <summary>Up to two overlapping colour circles (the second is a background's second shade) and a name.</summary>
    private static StackPanel Swatch(string name, Color[] colours, Color? ring = null)
    {
        // Lays out the colour circles and the name side by side.
        var panel = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        // The first circle has no left margin; each later one moves 6 pixels left over its
        // 20-pixel neighbour. With a ring colour the outline is 2 pixels in that colour; otherwise
        // it is a faint white 1-pixel line.
        for (var i = 0; i < colours.Length; i++)
            panel.Children.Add(new Ellipse
            {
                Width = 20, Height = 20,
                Margin = new Thickness(i == 0 ? 0 : -6, 0, 0, 0),   // overlap the second
                Fill = new SolidColorBrush(colours[i]),
                Stroke = new SolidColorBrush(ring ?? Color.FromArgb(90, 255, 255, 255)),
                StrokeThickness = ring is null ? 1 : 2,
            });
        panel.Children.Add(new TextBlock { Text = name, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
        return panel;
    }

    /// <summary>
    /// Shows the ready-made-look rows that fit the selected mode and fills them in for it: Simple shows
    /// its backgrounds and colours; Easy and Full show browsing backgrounds plus a colour.
    /// </summary>
    private void RefreshModeOptions()
    {
        // Reads the selected mode once and shows the rows that apply to it. It then ticks the
        // chips for that mode under the _syncingModeOptions guard.
        var mode = SelectedMode;
        ModeOptions.Visibility = Visibility.Visible;
        SimpleLookPanel.Visibility = mode == ViewerMode.Simple ? Visibility.Visible : Visibility.Collapsed;
        // The Locked exit choice is shown only where AppSettings.CanLock allows it. If it was
        // ticked for a mode that can't lock, the Button choice is ticked instead.
        ExitLockedChoice.Visibility = AppSettings.CanLock(mode) ? Visibility.Visible : Visibility.Collapsed;
        if (!AppSettings.CanLock(mode) && ExitLockedChoice.IsChecked == true)
            ExitButtonChoice.IsChecked = true;   // Full mode can't be locked; fall back to the default
        CalmLookPanel.Visibility = mode == ViewerMode.Simple ? Visibility.Collapsed : Visibility.Visible;

        // Tick whichever backgrounds, colour and zoom this mode is using.
        _syncingModeOptions = true;
        // Chips are matched by the name in Tag. A chip is ticked only when its name equals the
        // stored or default choice, and every other chip in the row is unticked.
        foreach (RadioButton chip in SimpleThemeChoices.ItemsSource) chip.IsChecked = (string)chip.Tag == _backgrounds[ViewerMode.Simple];
        foreach (RadioButton chip in AccentChoices.ItemsSource) chip.IsChecked = (string)chip.Tag == CurrentAccent;
        foreach (RadioButton chip in BackgroundChoices.ItemsSource) chip.IsChecked = (string)chip.Tag == CurrentBackground;
        // The saved zoom, or steps[1] when none is stored, is snapped to the closest step. For
        // example, with steps 80, 100 and 125 and a saved 110, the differences are 30, 10 and 15,
        // so index 1 is ticked.
        var steps = Features.ZoomSteps(mode);
        var zoom = _zooms.GetValueOrDefault(mode, steps[1]);
        // MinBy returns the first of equally close steps, and Array.IndexOf finds that same first
        // position.
        var active = Array.IndexOf(steps, steps.MinBy(z => Math.Abs(z - zoom)));
        foreach (RadioButton chip in ZoomChoices.ItemsSource)
        {
            var step = (int)chip.Tag;
            // Chip labels are rewritten for each mode, because the same step index means a
            // different percentage per mode.
            chip.Content = $"{Features.ZoomNames[step]}  {steps[step]}%";
            chip.IsChecked = step == active;
        }
        // Cleared before returning, so later visitor ticks reach onPick again.
        _syncingModeOptions = false;
    }

    /// <summary>
    /// Changes only the running look. OnHidden applies the saved theme again, so a preview not
    /// followed by Save is dropped.
    /// </summary>
    private void PreviewTheme() => Themes.Apply(SelectedMode, CurrentAccent, CurrentBackground);

    /// <summary>
    /// Picking a mode fills everything in with what that mode recommends: full screen, autoplay,
    /// continue watching and favourites. All of it can still be changed below and saved.
    /// </summary>
    private void Mode_Checked(object sender, RoutedEventArgs e)
    {
        if (!_modeReady) return;   // still filling the page in: nothing has been chosen yet

        // Shows the new mode's rows first, so the preview below uses that mode's accent and
        // background.
        RefreshModeOptions();
        PreviewTheme();

        var mode = SelectedMode;
        // Recommendations overwrite the boxes. Full screen and autoplay are on except in Full
        // mode, video full screen and continue watching are always on, and favourites are on
        // except in Simple mode.
        FullscreenCheck.IsChecked = mode != ViewerMode.Full;
        VideoFullscreenCheck.IsChecked = true;
        AutoNextCheck.IsChecked = mode != ViewerMode.Full;
        ShowResumeCheck.IsChecked = true;
        ShowFavoritesCheck.IsChecked = mode != ViewerMode.Simple;

        ModeStatus.Text = $"Recommended options for {mode} mode are filled in below. Change anything you like, then press Save.";
    }

    /// <summary>Fills the Screen time section from the settings, as SaveScreenTime reads it back.</summary>
    private void LoadScreenTime()
    {
        // Builds the limit chips from Limits and fills the daily limit, allowed hours and finish
        // option from settings.
        ScreenTimeCheck.IsChecked = S.ScreenTimeEnabled;
        // Each chip carries its minutes in Tag, which SaveScreenTime reads back. The preset equal
        // to the saved minutes is ticked.
        LimitChoices.ItemsSource = Limits.Select(l => new RadioButton
        {
            Content = l.Name, Tag = l.Minutes, GroupName = "Limit", Style = (Style)FindResource("Chip"),
            IsChecked = l.Minutes == S.DailyLimitMinutes,
        }).ToList();
        // An amount that is no preset keeps its own choice, in hours.
        if (Limits.All(l => l.Minutes != S.DailyLimitMinutes))
        {
            // A saved amount outside the presets ticks Other and shows it in hours. For example,
            // 150 minutes shows as 2.5, formatted by the current culture with up to two decimals.
            OtherLimitChip.IsChecked = true;
            OtherHoursBox.Text = (S.DailyLimitMinutes / 60.0).ToString("0.##", System.Globalization.CultureInfo.CurrentCulture);
        }
        // The hours window counts as switched on when either end was saved.
        HoursCheck.IsChecked = !string.IsNullOrEmpty(S.AllowedFrom) || !string.IsNullOrEmpty(S.AllowedUntil);
        FromBox.Text = S.AllowedFrom ?? "";
        UntilBox.Text = S.AllowedUntil ?? "";
        FinishCheck.IsChecked = S.FinishCurrentVideo;

        // The handlers are attached after the values above are set, so loading doesn't fire them.
        // The panels are then updated once by hand.
        RoutedEventHandler panels = (_, _) => UpdateScreenTimePanels();
        ScreenTimeCheck.Checked += panels;
        ScreenTimeCheck.Unchecked += panels;
        HoursCheck.Checked += panels;
        HoursCheck.Unchecked += panels;
        UpdateScreenTimePanels();
        ShowUsage();
    }

    private void UpdateScreenTimePanels()
    {
        // With screen time off, the whole options panel is disabled and dimmed to 45 percent. The
        // hours panel is only disabled, not dimmed.
        ScreenTimeOptions.IsEnabled = ScreenTimeCheck.IsChecked == true;
        ScreenTimeOptions.Opacity = ScreenTimeCheck.IsChecked == true ? 1 : 0.45;
        HoursPanel.IsEnabled = HoursCheck.IsChecked == true;
    }

    private void ShowUsage()
    {
        // Whole hours are shown only from one hour up. For example, 85 minutes reads "1 h 25 min",
        // 45 minutes reads "45 min", and under a minute has its own wording.
        var watched = ScreenTime.WatchedToday;
        UsageText.Text = watched < TimeSpan.FromMinutes(1)
            ? "Watched today: less than a minute."
            : $"Watched today: {(watched.TotalHours >= 1 ? $"{(int)watched.TotalHours} h " : "")}{watched.Minutes} min.";
    }

    private void ResetScreenTime_Click(object sender, RoutedEventArgs e)
    {
        // Clears today's watched time, then shows the new figure.
        ScreenTime.ResetToday();
        ShowUsage();
    }

    /// <summary>
    /// The daily limit the "Other amount" box asks for, in whole minutes: more than zero and at most
    /// 24 hours, typed in hours with the local or an invariant decimal sign. Null when the box doesn't hold one.
    /// </summary>
    private int? OtherLimitMinutes()
    {
        // Tries the current culture first and then the invariant one, so a decimal point is
        // accepted even where the local decimal sign is a comma.
        var text = OtherHoursBox.Text.Trim();
        if (!double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out var hours)
            && !double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out hours))
            return null;
        // Converts hours to minutes and rounds. For example, 2.5 gives 150, and 1.01 gives 60.6,
        // which rounds to 61. Zero, negative values and anything over 24 give null.
        return hours > 0 && hours <= 24 ? (int)Math.Round(hours * 60) : null;
    }

    private bool ScreenTimeIsValid()
    {
        // The Other amount is checked only when screen time is on and Other is ticked. The
        // allowed-hours times below are checked whenever the hours box is ticked, even with screen
        // time off.
        if (ScreenTimeCheck.IsChecked == true
            && OtherLimitChip.IsChecked == true && OtherLimitMinutes() is null)
        {
            ScreenTimeStatus.Text = "Type the daily limit in hours, between 0.5 and 24 (for example 2.5).";
            SaveStatus.Text = "Check the daily limit in Screen time (section 5).";
            return false;
        }
        // Passes when the hours window is off, or when both times parse through
        // ScreenTime.ParseTime.
        if (HoursCheck.IsChecked != true || (ScreenTime.ParseTime(FromBox.Text) is not null && ScreenTime.ParseTime(UntilBox.Text) is not null))
            return true;

        ScreenTimeStatus.Text = "Please type the times like 7:00 and 21:00 (24-hour clock).";
        SaveStatus.Text = "Check the times in Screen time (section 5).";
        return false;
    }

    private void SaveScreenTime()
    {
        // Expects ScreenTimeIsValid to have passed. An unreadable Other amount, or no ticked
        // preset, both store 0 minutes.
        var hours = HoursCheck.IsChecked == true;
        S.ScreenTimeEnabled = ScreenTimeCheck.IsChecked == true;
        S.DailyLimitMinutes = OtherLimitChip.IsChecked == true
            ? OtherLimitMinutes() ?? 0
            : ((LimitChoices.ItemsSource as IEnumerable<RadioButton>)?.FirstOrDefault(r => r.IsChecked == true)?.Tag as int?) ?? 0;
        // Times are stored trimmed but otherwise as typed. Turning the hours window off clears
        // both ends.
        S.AllowedFrom = hours ? FromBox.Text.Trim() : null;
        S.AllowedUntil = hours ? UntilBox.Text.Trim() : null;
        S.FinishCurrentVideo = FinishCheck.IsChecked == true;
    }

    private async void Discover_Click(object sender, RoutedEventArgs e) => await DiscoverAsync(quiet: false);

    /// <summary>
    /// ServerDiscovery.FindAsync is given three seconds. A failed search is logged and treated like
    /// finding nothing.
    /// </summary>
    private async Task DiscoverAsync(bool quiet)
    {
        ServerStatus.Text = "Looking for Jellyfin on your network…";
        List<DiscoveredServer> found;
        try { found = await ServerDiscovery.FindAsync(TimeSpan.FromSeconds(3)); }
        catch (Exception ex)
        {
            Log.Error("Server discovery failed", ex);
            found = [];
        }
        if (found.Count == 0)
        {
            ServerStatus.Text = quiet ? ""
                : "No server answered (common when Jellyfin runs in Docker or on a NAS). Type the address instead, e.g. 192.168.1.20:8096, then press Check connection.";
            return;
        }
        // The first server found fills the box even when several answered; the status lists all of
        // them.
        ServerBox.Text = found[0].Address;
        ServerStatus.Text = found.Count == 1
            ? "Found \"" + found[0].Name + "\" at " + found[0].Address
            : $"Found {found.Count} servers: " + string.Join(", ", found.Select(s => s.Name + " (" + s.Address + ")")) +
              ". Using the first one; change the address if needed.";
    }

    private async void CheckServer_Click(object sender, RoutedEventArgs e)
    {
        // ServerClient shows its own message and returns null for an empty or malformed address,
        // so nothing else runs.
        if (ServerClient(S.DeviceId) is not { } client) return;
        await Run(ServerStatus, async () =>
        {
            // Reads the server's public info, which needs no sign-in, and shows its name and
            // version.
            var info = await client.GetPublicInfoAsync();
            ServerStatus.Text = $"Connected to \"{info.ServerName}\" (Jellyfin {info.Version}) at {client.BaseUrl}";
        });
    }

    /// <summary>Checks and normalises the server address in the box (named clients share the device id).</summary>
    private JellyfinClient? ServerClient(string deviceId)
    {
        // An empty box throws the same UriFormatException as a malformed address, so both reach
        // one message. On success the box is rewritten with the client's BaseUrl.
        try
        {
            if (string.IsNullOrWhiteSpace(ServerBox.Text)) throw new UriFormatException();
            var client = new JellyfinClient(ServerBox.Text, deviceId);
            ServerBox.Text = client.BaseUrl;   // show the address exactly as it will be used
            return client;
        }
        catch (UriFormatException)
        {
            ServerStatus.Text = "Please type the server address first, e.g. 192.168.1.20:8096";
            ServerBox.Focus();
            return null;
        }
    }

    // =====================================================================
    // 1. Connection
    // =====================================================================

    /// <summary>Step 1 of linking: an admin signs in just to read the list of profiles.</summary>
    private async void AdminSignIn_Click(object sender, RoutedEventArgs e)
    {
        // The "-setup" suffix gives the admin session a device id of its own, separate from the
        // one the viewer's link uses.
        if (ServerClient($"{S.DeviceId}-setup") is not { } client) return;
        var user = AdminUserBox.Text.Trim();
        var pass = AdminPassBox.Password;
        // The password field is cleared before any server call, so it doesn't stay in the box
        // while waiting or after an error.
        AdminPassBox.Clear();   // the admin's own password isn't needed once the list is read

        await Run(LinkResult, async () =>
        {
            // Any earlier setup session is ended before signing in again, so only one admin
            // session is ever held.
            EndAdminSession();
            var auth = await client.AuthenticateByNameAsync(user, pass);
            _adminSession = client.WithToken(auth.AccessToken);

            // The token is wrapped before the admin check, so EndAdminSession can also log out a
            // non-admin session it just created.
            if (auth.User?.IsAdmin != true)
            {
                EndAdminSession();
                LinkResult.Text = "That account isn't a Jellyfin administrator. Sign in with your admin account (or use \"Other way\" below with the viewer's own user name and password).";
                return;
            }

            var users = await _adminSession.GetUsersAsync();
            // Disabled accounts are left out. Non-admins sort before admins, because false orders
            // before true, and then by name, ignoring case in the current culture.
            ProfileList.ItemsSource = users
                .Where(u => u.Policy?.IsDisabled != true)
                .OrderBy(u => u.IsAdmin)
                .ThenBy(u => u.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToList();
            // Preselect the current (or previously linked) profile, or the first non-admin one.
            ProfileList.SelectedItem = ProfileList.Items.Cast<UserDto>().FirstOrDefault(u => u.Id == S.UserId)
                                       ?? ProfileList.Items.Cast<UserDto>().FirstOrDefault(u => !u.IsAdmin);
            ProfilePicker.Visibility = Visibility.Visible;
            LinkResult.Text = "Signed in. Now choose the viewer's profile below.";
        });
    }

    /// <summary>Step 2: approve Thirai for the chosen profile and store that profile's key.</summary>
    private async void LinkSelectedProfile_Click(object sender, RoutedEventArgs e)
    {
        // Needs both a selected profile and a live admin session; after a cancel or a new page
        // showing, the admin session is gone.
        if (ProfileList.SelectedItem is not UserDto profile || _adminSession is not { } admin)
        {
            LinkResult.Text = "Choose a profile in the list first.";
            return;
        }
        if (profile.IsAdmin && !ConfirmAdminProfile(profile.Name)) return;

        await Run(LinkResult, async () =>
        {
            // The viewer client uses the plain device id, so the key it gets belongs to this
            // device's link. The viewer asks for a code, the admin approves it for the chosen
            // profile, and the viewer trades its secret for that profile's token, so no admin key
            // is stored.
            var viewer = new JellyfinClient(admin.BaseUrl, S.DeviceId);
            if (!await viewer.IsQuickConnectEnabledAsync())
            {
                LinkResult.Text = "Quick Connect is turned off on your server. Turn it on in Jellyfin (Dashboard → General → Quick Connect) and try again, or use \"Other way\" below.";
                return;
            }

            var request = await viewer.QuickConnectInitiateAsync();
            await admin.QuickConnectAuthorizeAsync(request.Code, profile.Id);
            var auth = await viewer.AuthenticateWithQuickConnectAsync(request.Secret);
            await SaveLinkAsync(viewer, auth);

            // Runs only if every step above succeeded. If one throws, Run shows the error and the
            // admin session stays open for another try.
            EndAdminSession();   // this device is linked now; keep nothing of the setup session
        });
    }

    private void CancelProfilePick_Click(object sender, RoutedEventArgs e)
    {
        EndAdminSession();
        LinkResult.Text = "";
    }

    /// <summary>The fallback that always works: the profile's own user name and password.</summary>
    private async void ViewerSignIn_Click(object sender, RoutedEventArgs e)
    {
        // Uses the plain device id, because this sign-in itself becomes the stored link.
        if (ServerClient(S.DeviceId) is not { } viewer) return;
        var user = ViewerUserBox.Text.Trim();
        var pass = ViewerPassBox.Password;
        ViewerPassBox.Clear();
        await Run(LinkResult, async () =>
        {
            var auth = await viewer.AuthenticateByNameAsync(user, pass);
            // Declining an admin profile logs out the key that was just issued, so it isn't left
            // active on the server.
            if (auth.User?.IsAdmin == true && !ConfirmAdminProfile(auth.User.Name))
            {
                await viewer.WithToken(auth.AccessToken).LogoutAsync();   // don't keep the key they declined
                LinkResult.Text = "Not linked.";
                return;
            }
            await SaveLinkAsync(viewer, auth);
        });
    }

    private async void Unlink_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(App.Shell, "Unlink this profile? Nothing can be watched until you link one again.",
            "Thirai", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        await Run(LinkResult, async () =>
        {
            // The server-side logout is tried first. The link is forgotten on this PC either way,
            // and the message says whether the server confirmed it.
            var revoked = await RevokeCurrentLinkAsync();
            ForgetLink(forgetServer: false);
            LinkResult.Text = revoked ? "Unlinked. Thirai no longer has access to that profile."
                : "Unlinked on this PC. The server didn't answer, so also remove \"Thirai\" in Jellyfin: Dashboard → Devices.";
        });
    }

    /// <summary>
    /// Switch to a different server: signs out here and on the server, clears server, profile,
    /// library tick-boxes and start-up choices, so setup can be done again from scratch. The PIN,
    /// photos, help contacts and personalisation are kept.
    /// </summary>
    private async void Disconnect_Click(object sender, RoutedEventArgs e)
    {
        // The server is named in quotes when its name is known; otherwise only its address is
        // shown.
        var current = S.ServerName is { } name ? $"\"{name}\" ({S.ServerUrl})" : S.ServerUrl;
        if (MessageBox.Show(App.Shell,
                $"Disconnect from {current}?\n\nNothing can be watched until you connect to a server and link a profile again. " +
                "The PIN, photos, help contacts and other options are kept.",
                "Thirai", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;

        await Run(ServerStatus, async () =>
        {
            // Same order as unlinking: revoke on the server, then forget locally, this time
            // including the server address.
            var revoked = await RevokeCurrentLinkAsync();
            ForgetLink(forgetServer: true);
            LinkResult.Text = "";
            ServerStatus.Text = (revoked ? "Disconnected. " : "Disconnected on this PC (the old server didn't answer; you can remove \"Thirai\" there in Dashboard → Devices). ")
                + "Type the new server's address, or press Find it on my network, then link the profile (section 1).";
            ServerBox.Focus();
        });
    }

    /// <summary>Forgets the current link on this PC; the server key is logged out by the caller if it answers.</summary>
    private void ForgetLink(bool forgetServer)
    {
        // Always clears the profile and the stored token. forgetServer also clears the address,
        // server name, start library and hidden libraries.
        S.UserId = null;
        S.UserName = null;
        App.Store.SetToken(null);
        if (forgetServer)
        {
            S.ServerUrl = null;
            S.ServerName = null;
            S.StartLibraryId = null;
            S.StartLibraryName = null;
            S.HiddenLibraryIds.Clear();
            ServerBox.Text = "";   // so connection refreshes, the back button, and the checks all see the server as gone
        }
        // Stored at once rather than waiting for Save, so the link is gone even if the page is
        // left without saving.
        App.Store.Save();
        // Refreshes the client after the token is cleared. UpdateLinkStatus below then sees no
        // live client.
        App.RefreshClient();
        Log.Info(forgetServer ? "Disconnected from server" : "Profile unlinked");
        UpdateLinkStatus();
        LibraryChecks.ItemsSource = null;       // they belonged to the old profile
        StartPanel.Visibility = Visibility.Collapsed;
        // Save skips the library settings until a profile's libraries load again.
        _librariesLoaded = false;
        LibrariesHint.Visibility = Visibility.Visible;
    }

    /// <summary>Stores the server, profile and the profile's own key; no password or more power is kept.</summary>
    private async Task SaveLinkAsync(JellyfinClient viewer, AuthenticationResult auth)
    {
        // A reply without a user or token throws. Run shows the message and nothing is stored.
        if (auth.User is null || string.IsNullOrEmpty(auth.AccessToken))
            throw new InvalidOperationException("Jellyfin didn't send back an access key.");

        // App.Jellyfin still holds the old link here. Its key is revoked only when a different
        // profile id is being linked; relinking the same profile skips this.
        if (App.Jellyfin is not null && S.UserId != auth.User.Id)
            await RevokeCurrentLinkAsync();   // relinking a different profile shouldn't leave the old key alive

        S.ServerUrl = viewer.BaseUrl;
        S.UserId = auth.User.Id;
        S.UserName = auth.User.Name;
        App.Store.SetToken(auth.AccessToken);

        // A failure to read the server name is only logged. The link still counts.
        try { S.ServerName = (await viewer.GetPublicInfoAsync()).ServerName; }
        catch (Exception ex) { Log.Error("Could not read server name", ex); }

        // The greeting defaults to the profile name only when the box is empty.
        if (string.IsNullOrWhiteSpace(GreetingBox.Text))
            GreetingBox.Text = auth.User.Name;

        App.Store.Save();
        App.RefreshClient();
        Log.Info($"Linked to profile '{auth.User.Name}' on {viewer.BaseUrl}");

        UpdateLinkStatus();
        LinkResult.Text = $"Done! Thirai can now show {auth.User.Name}'s films and shows. No password was saved.";
        // Forces a fresh library load for the newly linked profile, replacing the old tick-boxes.
        _librariesLoaded = false;
        await LoadLibrariesAsync();
    }

    /// <summary>Logs out the current stored key on the server; false if the server could not be reached.</summary>
    private static async Task<bool> RevokeCurrentLinkAsync()
    {
        // With no current client there is nothing to revoke, which counts as success.
        if (App.Jellyfin is not { } current) return true;
        try
        {
            var logout = current.LogoutAsync();
            // Waits at most five seconds. On timeout the logout keeps running, and the
            // continuation reads its exception so a later failure is observed rather than left
            // unhandled.
            if (await Task.WhenAny(logout, Task.Delay(TimeSpan.FromSeconds(5))) != logout)
            {
                _ = logout.ContinueWith(t => { _ = t.Exception; }, TaskScheduler.Default);
                Log.Error("Old server didn't answer the sign-out (it can be removed in Dashboard → Devices)", null);
                return false;
            }
            // Awaiting the finished task rethrows any failure into the catch below.
            await logout;
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("Could not sign out old link (it can be removed in Dashboard → Devices)", ex);
            return false;
        }
    }

    /// <summary>Extra guard: a profile with rights beyond watching should be a deliberate choice.</summary>
    private bool ConfirmAdminProfile(string name) =>
        MessageBox.Show(App.Shell,
            $"\"{name}\" is an ADMINISTRATOR profile. Thirai only reads, but the stored key would have admin rights.\n\n" +
            "It's safer to use a normal (non-admin) Jellyfin user. Use this profile anyway?",
            "Thirai", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;

    /// <summary>
    /// Hides the picker and clears the list even when no session exists. The field is cleared
    /// before the background logout, so the page stops using that session at once.
    /// </summary>
    private void EndAdminSession()
    {
        ProfilePicker.Visibility = Visibility.Collapsed;
        ProfileList.ItemsSource = null;
        if (_adminSession is not { } session) return;
        _adminSession = null;
        // The logout runs in the background without being awaited. A failure is only logged.
        _ = Task.Run(async () =>
        {
            try { await session.LogoutAsync(); }    // setup sessions aren't meant to linger in the dashboard
            catch (Exception ex) { Log.Error("Could not sign out admin setup session", ex); }
        });
    }

    private void UpdateLinkStatus()
    {
        // The "linked" text needs both a saved link and a live client. The unlink button, the
        // connected panel and the read-only address follow S.IsLinked alone.
        var linked = S.IsLinked && App.Jellyfin is not null;
        LinkStatus.Text = linked
            ? "✔  Linked to profile \"" + S.UserName + "\" on " + (S.ServerName ?? S.ServerUrl)
            : "Not linked yet.";
        UnlinkButton.Visibility = S.IsLinked ? Visibility.Visible : Visibility.Collapsed;
        ConnectedPanel.Visibility = S.IsLinked ? Visibility.Visible : Visibility.Collapsed;
        ConnectedText.Text = S.IsLinked
            ? $"✔  Connected to \"{S.ServerName ?? "Jellyfin"}\" at {S.ServerUrl}, as profile \"{S.UserName}\"."
            : "";

        // The address box only matters while there's no profile linked: a linked server is left alone.
        ServerBox.IsReadOnly = S.IsLinked;
        // Dims the locked address box to match its read-only state.
        ServerBox.Opacity = S.IsLinked ? 0.6 : 1;
        FindButton.IsEnabled = !S.IsLinked;
    }

    // =====================================================================
    // 3. Libraries
    // =====================================================================

    /// <summary>An admin signs in to see every library on the server and tick the ones the linked profile may see.</summary>
    private async void ShowAllLibraries_Click(object sender, RoutedEventArgs e)
    {
        // Access is changed for S.UserId, so a linked profile is required first.
        if (!S.IsLinked || S.UserId is null)
        {
            AccessStatus.Text = "Link the viewer's profile first (section 1).";
            return;
        }
        // The "-access" suffix keeps this admin sign-in apart from the setup and viewer device
        // ids.
        var client = new JellyfinClient(S.ServerUrl, $"{S.DeviceId}-access");
        var user = AccessUserBox.Text.Trim();
        var pass = AccessPassBox.Password;
        AccessPassBox.Clear();

        await Run(AccessStatus, async () =>
        {
            EndAccessSession();
            var auth = await client.AuthenticateByNameAsync(user, pass);
            _accessSession = client.WithToken(auth.AccessToken);

            // The session is wrapped before the admin check, so EndAccessSession can log a
            // non-admin sign-in out again.
            if (auth.User?.IsAdmin != true)
            {
                EndAccessSession();
                AccessStatus.Text = "That account isn't a Jellyfin administrator.";
                return;
            }

            var all = await _accessSession.GetAllLibrariesAsync();
            // Boxes start ticked for the libraries the viewer can see now, matched by id.
            var allowed = _viewerLibraries.Select(l => l.Id).ToHashSet();
            AccessChecks.ItemsSource = all
                .Select(l => new CheckBox { Content = l.Name, Tag = l, IsChecked = allowed.Contains(l.Id) })
                .ToList();
            AccessSignIn.Visibility = Visibility.Collapsed;
            AccessPicker.Visibility = Visibility.Visible;
            AccessStatus.Text = $"Your server has {all.Count} libraries Thirai can show. Tick the ones for {S.UserName}.";
        });
    }

    /// <summary>Sets the linked profile's library access on the server, after showing what changes.</summary>
    private async void ApplyAccess_Click(object sender, RoutedEventArgs e)
    {
        // Does nothing without a live access session and its tick-boxes, for example after a
        // cancel.
        if (_accessSession is not { } admin || AccessChecks.ItemsSource is not IEnumerable<CheckBox> checks) return;

        // At least one library must stay ticked.
        var chosen = checks.Where(c => c.IsChecked == true).Select(c => (BaseItemDto)c.Tag).ToList();
        if (chosen.Count == 0)
        {
            AccessStatus.Text = "Tick at least one library.";
            return;
        }

        // Compares by id. For example, if the viewer sees A and B and the ticks are B and C, then
        // C is added and A is removed; an unchanged set only reports "Nothing to change".
        var before = _viewerLibraries.Select(l => l.Id).ToHashSet();
        var added = chosen.Where(l => !before.Contains(l.Id)).Select(l => l.Name).ToList();
        var removed = _viewerLibraries.Where(l => chosen.All(c => c.Id != l.Id)).Select(l => l.Name).ToList();
        if (added.Count == 0 && removed.Count == 0)
        {
            AccessStatus.Text = "Nothing to change.";
            return;
        }

        var question = (added.Count > 0 ? "Give access to:\n  • " + string.Join("\n  • ", added) + "\n\n" : "")
            + (removed.Count > 0 ? "Remove access to:\n  • " + string.Join("\n  • ", removed) + "\n\n" : "")
            + "This changes the \"" + S.UserName + "\" profile on your Jellyfin server. Continue?";
        if (MessageBox.Show(App.Shell, question, "Thirai", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        await Run(AccessStatus, async () =>
        {
            // Sends the full ticked list as the profile's library access, not just the changes.
            await admin.SetLibraryAccessAsync(S.UserId, chosen.Select(l => l.Id).ToList());
            Log.Info($"Library access for '{S.UserName}' set to: " + string.Join(", ", chosen.Select(l => l.Name)));

            // Newly allowed libraries should show up here, not stay hidden; ones already allowed
            // keep their hidden choice.
            foreach (var id in chosen.Where(l => !before.Contains(l.Id)).Select(l => l.Id))
                S.HiddenLibraryIds.Remove(id);

            // Reloading refreshes _viewerLibraries, so the next comparison starts from the new
            // access.
            EndAccessSession();
            _librariesLoaded = false;
            await LoadLibrariesAsync();
            AccessStatus.Text = "Done! Library access updated, and you've been signed out.";
        });
    }

    private void CancelAccess_Click(object sender, RoutedEventArgs e)
    {
        EndAccessSession();
        AccessStatus.Text = "";
    }

    /// <summary>
    /// Resets the picker even when no session exists. It then drops the session and logs it out in
    /// the background.
    /// </summary>
    private void EndAccessSession()
    {
        AccessPicker.Visibility = Visibility.Collapsed;
        AccessSignIn.Visibility = Visibility.Visible;
        AccessChecks.ItemsSource = null;
        if (_accessSession is not { } session) return;
        _accessSession = null;
        _ = Task.Run(async () =>
        {
            try { await session.LogoutAsync(); }
            catch (Exception ex) { Log.Error("Could not sign out admin access session", ex); }
        });
    }

    /// <summary>Fills in the tick-boxes with the linked profile's libraries.</summary>
    private async Task LoadLibrariesAsync()
    {
        // Returns quietly when nothing is linked. On failure the hint is shown, while the previous
        // boxes and _librariesLoaded stay as they were.
        if (App.Jellyfin is not { } client || S.UserId is null) return;
        try
        {
            var libraries = await client.GetLibrariesAsync(S.UserId);
            _viewerLibraries = libraries;
            LibraryChecks.ItemsSource = libraries.Select(l =>
            {
                // Ticked means shown, so libraries listed in HiddenLibraryIds start unticked.
                var check = new CheckBox { Content = l.Name, Tag = l, IsChecked = !S.HiddenLibraryIds.Contains(l.Id) };
                // Any tick change re-evaluates whether a single start library is possible.
                check.Checked += (_, _) => UpdateStartOptions();
                check.Unchecked += (_, _) => UpdateStartOptions();
                return check;
            }).ToList();

            // Only the first load reads the saved start choice; later loads keep the box as it is.
            if (!_startChoiceLoaded)
            {
                OpenDirectCheck.IsChecked = !string.IsNullOrEmpty(S.StartLibraryId);
                _startChoiceLoaded = true;
            }
            UpdateStartOptions();
            LibrariesHint.Visibility = Visibility.Collapsed;
            _librariesLoaded = true;
        }
        catch (Exception ex)
        {
            Log.Error("Could not load libraries for settings", ex);
            LibrariesHint.Text = "Couldn't load the libraries right now (is the server on?).";
            LibrariesHint.Visibility = Visibility.Visible;
        }
    }

    // Which library (if any) opens straight away, instead of the film/TV choice.

    private List<BaseItemDto> TickedLibraries =>
        (LibraryChecks.ItemsSource as IEnumerable<CheckBox>)?.Where(c => c.IsChecked == true)
            .Select(c => (BaseItemDto)c.Tag).ToList() ?? [];

    /// <summary>
    /// The list pattern matches only when exactly one library is ticked. That library becomes the
    /// start library only if "open directly" is also ticked.
    /// </summary>
    private BaseItemDto? SelectedStartLibrary =>
        TickedLibraries is [var only] && OpenDirectCheck.IsChecked == true ? only : null;

    private void OpenDirect_Changed(object sender, RoutedEventArgs e) => UpdateStartOptions();

    private void UpdateStartOptions()
    {
        // The start option appears only with exactly one ticked library. The home options hide
        // once a start library is chosen.
        StartPanel.Visibility = TickedLibraries.Count == 1 ? Visibility.Visible : Visibility.Collapsed;
        HomeOptions.Visibility = SelectedStartLibrary is null ? Visibility.Visible : Visibility.Collapsed;
    }

    // =====================================================================
    // 2. Viewer & look
    // =====================================================================

    private void ChooseViewerPhoto_Click(object sender, RoutedEventArgs e)
    {
        // A cancelled or failed pick leaves the current photo unchanged.
        if (PickPhoto() is not { } file) return;
        _viewerPhoto = file;
        ViewerPhotoPreview.ImageSource = PhotoStore.Load(file, 200);
    }

    private void RemoveViewerPhoto_Click(object sender, RoutedEventArgs e)
    {
        // Takes effect only on Save, which also lets PhotoStore.CleanUp remove the unused file.
        _viewerPhoto = null;
        ViewerPhotoPreview.ImageSource = null;
    }

    private void ChooseContactPhoto_Click(object sender, RoutedEventArgs e)
    {
        // Each contact row passes its ContactEditor through the button's Tag. Setting PhotoFile
        // refreshes the row's preview through PropertyChanged.
        if (sender is FrameworkElement { Tag: ContactEditor contact } && PickPhoto() is { } file)
            contact.PhotoFile = file;
    }

    private void RemoveContactPhoto_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: ContactEditor contact })
            contact.PhotoFile = null;
    }

    /// <summary>
    /// Copies the chosen file into PhotoStore and returns the stored name. Cancel returns null
    /// without touching the status. An InvalidOperationException shows its own message; any other
    /// error gets a general one.
    /// </summary>
    private string? PickPhoto()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Choose a photo",
            Filter = PhotoStore.FileFilter,
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
        };
        // The dialog opens over the main window and starts in the user's Pictures folder.
        if (dialog.ShowDialog(App.Shell) is not true) return null;
        try
        {
            var file = PhotoStore.Import(dialog.FileName);
            PhotoStatus.Text = "";
            return file;
        }
        catch (Exception ex)
        {
            Log.Error("Could not use photo", ex);
            PhotoStatus.Text = ex is InvalidOperationException ? ex.Message : "That photo couldn't be used. Try a JPG or PNG.";
            return null;
        }
    }

    private void ChangePin_Click(object sender, RoutedEventArgs e) =>
        // Forward navigation, so nothing on the viewers' side of the Back routes can reach it.
        App.Shell.Navigate(new PinPage(PinMode.Create, () => App.Shell.Back()));

    private void OpenDashboard_Click(object sender, RoutedEventArgs e)
    {
        // Uses the saved server address, or else the address in the box if ServerClient accepts
        // it.
        if ((S.ServerUrl ?? ServerClient(S.DeviceId)?.BaseUrl) is { } baseUrl)
            OpenExternal(baseUrl + "/web/#/dashboard");
    }

    private void OpenFolder_Click(object sender, RoutedEventArgs e) => OpenExternal(SettingsStore.Folder);

    private void ShowUpdateStatus()
    {
        // With no update status, the page shows the current version instead.
        UpdateStatus.Text = string.IsNullOrEmpty(Updater.Status)
            ? $"This is version {Updater.Current}." : Updater.Status;
        // The install button appears only when Updater reports an available version. It reads
        // "Repair" when Updater marks this as a repair.
        InstallUpdateButton.Visibility = Updater.Available is null ? Visibility.Collapsed : Visibility.Visible;
        InstallUpdateButton.Content = Updater.IsRepair ? "Repair Thirai now" : $"Install version {Updater.Available} now";
    }

    private async void CheckUpdates_Click(object sender, RoutedEventArgs e) => await Updater.CheckAsync();

    private void InstallUpdate_Click(object sender, RoutedEventArgs e)
    {
        // Asks first, because this page's unsaved changes are dropped when the update page takes
        // over.
        if (MessageBox.Show(App.Shell,
            "Install it now? Thirai closes for a moment and opens again by itself. Unsaved changes on this page are lost.",
            "Thirai", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
        Log.Info("Update: install chosen in the settings");
        App.Shell.Navigate(new UpdatePage());   // forward, so Back on that page can't land here again
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // Each check below returns before anything is written. So a rejected Save leaves settings
        // untouched, apart from status text and address normalisation.
        if (!ScreenTimeIsValid()) return;

        // Normalise the address; keep any change the visitor typed but didn't check. A malformed
        // one leaves the saved address as it was.
        var newUrl = string.IsNullOrWhiteSpace(ServerBox.Text) ? null : ServerClient(S.DeviceId)?.BaseUrl ?? S.ServerUrl;

        // A linked profile's token must not be stored under a different address.
        if (S.IsLinked && newUrl is not null && newUrl != S.ServerUrl)
        {
            // A saved token is only valid together with its own server address.
            SaveStatus.Text = "The server address changed. Link the viewer's profile again (section 1) before saving.";
            return;
        }

        // The typed address replaces the saved one only while unlinked. When linked it either
        // equals the saved one or Save already stopped.
        if (!S.IsLinked)
        {
            if (MessageBox.Show(App.Shell, "No profile is linked yet, so nothing can be watched. Save anyway?",
                    "Thirai", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return;
            S.ServerUrl = newUrl;
        }

        // Enforced only when libraries were loaded and at least one exists.
        if (_librariesLoaded && LibraryChecks.HasItems && TickedLibraries.Count == 0)
        {
            SaveStatus.Text = "Tick at least one Jellyfin library to show (section 3).";
            return;
        }

        S.Mode = SelectedMode;
        // All three modes' looks are saved, not just the selected mode. Simple mode stores no
        // accent.
        S.SimpleTheme = _backgrounds[ViewerMode.Simple];
        S.SimpleZoomPercent = _zooms[ViewerMode.Simple];
        S.EasyBackground = _backgrounds[ViewerMode.Easy];
        S.FullBackground = _backgrounds[ViewerMode.Full];
        S.EasyAccent = _accents[ViewerMode.Easy];
        S.FullAccent = _accents[ViewerMode.Full];
        S.EasyZoomPercent = _zooms[ViewerMode.Easy];
        S.FullZoomPercent = _zooms[ViewerMode.Full];
        S.GreetingName = string.IsNullOrWhiteSpace(GreetingBox.Text) ? null : GreetingBox.Text.Trim();
        S.ShowContinueWatching = ShowResumeCheck.IsChecked == true;
        S.ShowFavorites = ShowFavoritesCheck.IsChecked == true;
        S.Fullscreen = FullscreenCheck.IsChecked == true;
        S.ShowOpening = OpeningCheck.IsChecked == true;
        S.OpeningSound = OpeningSoundCheck.IsChecked == true;
        S.CheckForUpdates = CheckForUpdatesCheck.IsChecked == true;
        S.FullscreenWhileWatching = VideoFullscreenCheck.IsChecked == true;
        // Locked is kept only where CanLock allows it for the saved mode. Otherwise NoButton is
        // saved if ticked, else Button.
        S.Exit = ExitLockedChoice.IsChecked == true && AppSettings.CanLock(S.Mode) ? ExitOption.Locked
            : ExitNoButtonChoice.IsChecked == true ? ExitOption.NoButton : ExitOption.Button;
        S.RememberProgress = RememberCheck.IsChecked == true;
        S.AutoPlayNextEpisode = AutoNextCheck.IsChecked == true;
        S.Subtitles = SubsOff.IsChecked == true ? SubtitleChoice.Off : SubsOn.IsChecked == true ? SubtitleChoice.On : SubtitleChoice.Video;
        S.SubtitleLanguage = string.IsNullOrWhiteSpace(SubLanguageBox.Text) ? null : SubLanguageBox.Text.Trim();
        S.SimpleSubtitleButton = SimpleSubsButtonCheck.IsChecked == true;
        // Screen-time values were already checked by ScreenTimeIsValid at the start.
        SaveScreenTime();

        // Hidden libraries and the start library are written only after a successful load, so an
        // offline server doesn't erase them.
        if (_librariesLoaded)
        {
            if (LibraryChecks.ItemsSource is IEnumerable<CheckBox> allChecks)
                S.HiddenLibraryIds = allChecks.Where(c => c.IsChecked != true)
                    .Select(c => ((BaseItemDto)c.Tag).Id).ToList();

            var start = SelectedStartLibrary;
            S.StartLibraryId = start?.Id;
            S.StartLibraryName = start?.Name;
        }
        S.ViewerPhoto = _viewerPhoto;
        // Blank rows are dropped and the rest keep their order, so a blank middle row closes up.
        // Name and phone are trimmed.
        S.HelpContacts =
        [
            .. _contacts.Where(c => !c.IsEmpty).Select(c => new HelpContact
            {
                Name = c.Name.Trim(),
                Phone = c.Phone.Trim(),
                Photo = c.PhotoFile,
            }),
        ];
        // Photos that nothing uses any more are removed.
        PhotoStore.CleanUp(S.HelpContacts.Select(c => c.Photo).Append(S.ViewerPhoto));
        // Windows is changed at once. A failure is logged and the rest of Save still goes ahead.
        try { WindowsIntegration.StartsWithWindows = StartupCheck.IsChecked == true; }
        catch (Exception ex) { Log.Error("Could not change start-with-Windows", ex); }   // saving anyway

        // The store is saved, the client is refreshed for any address change, and the window mode
        // is applied before returning to the start page.
        App.Store.Save();
        App.RefreshClient();
        Log.Info("Settings saved");
        App.Shell.ApplyWindowMode();
        App.Shell.GoToStart();
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        // Closing from here is allowed, also in the locked mode.
        App.AllowExit = true;
        // AllowExit is set before shutdown, so the locked mode lets this close through.
        System.Windows.Application.Current.Shutdown();
    }

    /// <summary>
    /// Disables the whole page and shows a wait cursor while action runs, so no second step can
    /// start. "Working…" stays until the action writes its own text. Auth errors, network errors
    /// including TaskCanceledException, and any other error each get their own message. The finally
    /// block always enables the page again.
    /// </summary>
    private async Task Run(TextBlock status, Func<Task> action)
    {
        IsEnabled = false;
        Mouse.OverrideCursor = Cursors.Wait;
        status.Text = "Working…";
        try { await action(); }
        catch (JellyfinAuthException)
        {
            status.Text = "Jellyfin said no: wrong user name or password, or this account isn't allowed to do that.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Log.Error("Setup step failed", ex);
            status.Text = "Couldn't reach the server. Check the address and that Jellyfin is running.";
        }
        catch (Exception ex)
        {
            Log.Error("Setup step failed", ex);
            status.Text = "Something went wrong: " + ex.Message;
        }
        finally
        {
            Mouse.OverrideCursor = null;
            IsEnabled = true;
        }
    }

    private void Link_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Marked handled, so the Hyperlink doesn't also try to navigate by itself.
        OpenExternal(e.Uri.AbsoluteUri);
        e.Handled = true;
    }

    private static void OpenExternal(string target)
    {
        // UseShellExecute hands the target to Windows, which opens web addresses in the browser
        // and folders in Explorer. Failures are only logged.
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Error("Could not open " + target, ex); }
    }

    private static bool SafeGet(Func<bool> get)
    {
        // Any exception counts as false, so the start-with-Windows box simply starts unticked when
        // Windows can't be asked.
        try { return get(); } catch { return false; }
    }
}
