/*
 * Plays one library item in an embedded LibVLC player, with on-screen controls, keyboard and
 * remote shortcuts, and reports of playback start, progress and stop to the Jellyfin server under
 * a single play session id. Start runs once the page has loaded. It builds the media with a resume
 * offset and starts a half-second UI timer that drives the progress bar, the subtitle choice and
 * screen-time accounting, while a ten-second timer reports progress. Player events are marshalled
 * onto the dispatcher, where OnFinished hands off to a time-up page, counts down to the next
 * episode, or goes back. OnHidden stops every timer, reports the stop, and stops and disposes the
 * player off the UI thread.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Thirai.Controls;
using Thirai.Models;
using Thirai.Services;
using LibVLCSharp.Shared;
using MediaPlayer = LibVLCSharp.Shared.MediaPlayer;

namespace Thirai.Views;

public partial class PlayerPage : UserControl, IPage
{
    /// <summary>
    /// One millisecond is 10,000 of the 100-nanosecond ticks the server uses, so 90,000 ms of
    /// player time becomes 900,000,000 ticks.
    /// </summary>
    private const long TicksPerMs = 10_000;
    private const int NextEpisodeCountdown = 10;
    private static readonly TimeSpan Tick = TimeSpan.FromMilliseconds(500);
    private readonly BaseItemDto _item;
    private readonly bool _resume;
    /// <summary>
    /// One id per page instance ties the start, progress and stop reports together.
    /// </summary>
    private readonly string _playSessionId = Guid.NewGuid().ToString("N");
    /// <summary>
    /// Resume offset in ticks, fixed at construction. It is used for the start-time option, the
    /// start report and as the position reported before the player knows its time.
    /// </summary>
    private readonly long _startTicks;
    private readonly DispatcherTimer _uiTimer =
        new() { Interval = Tick };
    private readonly DispatcherTimer _reportTimer =
        new() { Interval = TimeSpan.FromSeconds(10) };
    private readonly DispatcherTimer _hideTimer =
        new() { Interval = TimeSpan.FromSeconds(App.Settings.Mode == ViewerMode.Simple ? 3 : 2) };
    private readonly DispatcherTimer _volumeTimer =
        new() { Interval = TimeSpan.FromSeconds(1.5) };
    private readonly DispatcherTimer _nextTimer =
        new() { Interval = TimeSpan.FromSeconds(1) };
    private MediaPlayer? _player;
    private bool _started;
    private bool _finished;
    private bool _stopReported;
    private BaseItemDto? _next;
    private int _countdown;
    private Point _lastMouse;
    /// <summary>
    /// Mouse moves before this moment are ignored, so the small jolt of the click that hid the
    /// controls doesn't bring them back.
    /// </summary>
    private DateTime _ignoreMovesUntil;
    private DateTime _moveStarted;
    private double _moveDistance;
    private const double DeliberateMove = 48;
    /// <summary>
    /// Counts half-second UI ticks spent playing, which lets ApplySubtitleChoice wait about five
    /// seconds for tracks to appear.
    /// </summary>
    private int _ticksPlaying;
    private bool _subtitlesApplied;
    private bool _warnedFiveMinutes;
    /// <summary>
    /// Set once, on the first tick that screen time reports a block, so the block is acted on only
    /// once and OnFinished can still use the reason.
    /// </summary>
    private TimeUpReason? _timeUp;

    public PlayerPage(BaseItemDto item, bool resume = true)
    {
        InitializeComponent();
        _item = item;
        _resume = resume;
        _startTicks = ResumePosition(item);

        TitleText.Text = item.IsEpisode && item.SeriesName is { } series ? $"{series} · {item.Name}" : item.Name;

        // Every UI tick refreshes the progress bar, then runs the playing-only work.
        _uiTimer.Tick += (_, _) => { UpdateProgress(); WhilePlaying(); };
        _reportTimer.Tick += (_, _) => ReportProgress();
        _hideTimer.Tick += (_, _) => HideControls();

        _volumeTimer.Tick += (_, _) =>
        {
            _volumeTimer.Stop();
            VolumeBadge.Visibility = Visibility.Collapsed;
        };
        _nextTimer.Tick += (_, _) => CountdownTick();

        // Button visibility is fixed here, before Start runs, because Start reads
        // SubtitlesButton's visibility to decide whether subtitles can be dropped.
        AudioButton.Visibility = Features.PlayerTracks ? Visibility.Visible : Visibility.Collapsed;
        SubtitlesButton.Visibility = Features.PlayerTracks || App.Settings.SimpleSubtitleButton
            ? Visibility.Visible
            : Visibility.Collapsed;
        SpeedButton.Visibility = Features.PlayerSpeed ? Visibility.Visible : Visibility.Collapsed;

        // Playback waits for Loaded so the video control exists; Start guards itself because
        // Loaded can fire again when the page re-enters the visual tree.
        Loaded += (_, _) => Start();
    }

    private long ResumePosition(BaseItemDto item)
    {
        // Starting from zero whenever resuming is off, progress isn't remembered, or the item has
        // no user data.
        if (!_resume || !App.Settings.RememberProgress || item.UserData is not { } data) return 0;

        var position = data.PlaybackPositionTicks;
        // If they'd basically finished it, start again rather than resuming at the end.
        if (position <= 0 || item.RunTimeTicks is { } total && position > total * 0.95) return 0;

        return position;
    }

    private void Start()
    {
        if (_started) return;
        _started = true;

        // Shows the error card without creating a player, so _player stays null and every control
        // handler returns early.
        if (App.VideoEngineBroken)
        {
            // Without the engine there is nothing to play. Don't crash over it.
            OnPlaybackError();
            return;
        }

        var client = App.Jellyfin;
        var player = new MediaPlayer(App.Vlc) { EnableHardwareDecoding = true };
        _player = player;
        Video.MediaPlayer = player;

        // LibVLC raises these events off the UI thread, so each handler is queued onto the
        // dispatcher before it touches any element.
        player.Playing += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
        {
            LoadingDots.Visibility = Visibility.Collapsed;
            UpdatePlayPauseButton();
        }));
        player.Paused += (_, _) => Dispatcher.BeginInvoke(new Action(UpdatePlayPauseButton));
        player.EndReached += (_, _) => Dispatcher.BeginInvoke(new Action(OnFinished));
        player.EncounteredError += (_, _) => Dispatcher.BeginInvoke(new Action(OnPlaybackError));

        using var media = new Media(App.Vlc, new Uri(client.StreamUrl(_item.Id)));
        // Give slow connections a chance to catch up rather than stuttering.
        media.AddOption(":network-caching=1500");
        // With subtitles set to Off and no button to turn them on, leave them out entirely.
        if (App.Settings.Subtitles == SubtitleChoice.Off && SubtitlesButton.Visibility != Visibility.Visible)
            media.AddOption(":no-spu");
        // Ticks are divided by 10,000,000 to give seconds, with the invariant culture so the
        // decimal separator is always a point: 12,345,678,901 ticks gives "1234.568".
        if (_startTicks > 0)
            media.AddOption($":start-time={(_startTicks / 10_000_000.0).ToString("0.###", CultureInfo.InvariantCulture)}");

        player.Play(media);
        WindowsIntegration.KeepScreenAwake(true);
        _uiTimer.Start();

        // Progress reporting, both the start report and the ten-second timer, only happens when
        // the user keeps progress; ReportStopped checks the same setting.
        if (App.Settings.RememberProgress)
        {
            Fire(() => client.ReportStartAsync(_item.Id, _startTicks, _playSessionId));
            _reportTimer.Start();
        }

        ShowControls();
        Overlay.Focus();
    }

    public void OnHidden()
    {
        ScreenTime.Flush();
        _uiTimer.Stop();
        _reportTimer.Stop();
        _hideTimer.Stop();
        _nextTimer.Stop();
        _volumeTimer.Stop();
        WindowsIntegration.KeepScreenAwake(false);

        if (_player is { } player)
        {
            // Reported before _player is cleared, because CurrentTicks reads the position from the
            // player.
            ReportStopped(CurrentTicks());
            _player = null;
            // Stop() can block, so it runs off the UI thread.
            Video.MediaPlayer = null;
            _ = Task.Run(() =>
            {
                player.Stop();
                player.Dispose();
            });
        }
        Video.Dispose();
    }

    /// <summary>Handles remote and keyboard shortcuts.</summary>
    public bool HandleKey(KeyEventArgs e)
    {
        // Left jumps back 10 seconds and Right forward 30, the same amounts as the on-screen
        // buttons; Escape and the back keys leave the page.
        switch (e.Key)
        {
            case Key.Space or Key.MediaPlayPause or Key.Play or Key.Pause:
                TogglePause();
                return true;
            case Key.Left:
                Seek(-10_000);
                return true;
            case Key.Right:
                Seek(30_000);
                return true;
            case Key.Up or Key.VolumeUp:
                ChangeVolume(10);
                return true;
            case Key.Down or Key.VolumeDown:
                ChangeVolume(-10);
                return true;
            case Key.Escape or Key.Back or Key.BrowserBack or Key.MediaStop:
                App.Shell.Back();
                return true;
            default:
                return false;
        }
    }

    private void Back_Click(object sender, RoutedEventArgs e) => App.Shell.Back();
    private void PlayPause_Click(object sender, RoutedEventArgs e) => TogglePause();
    private void Rewind_Click(object sender, RoutedEventArgs e) => Seek(-10_000);
    private void Forward_Click(object sender, RoutedEventArgs e) => Seek(30_000);
    private void VolumeDown_Click(object sender, RoutedEventArgs e) => ChangeVolume(-10);
    private void VolumeUp_Click(object sender, RoutedEventArgs e) => ChangeVolume(10);

    private void StartOver_Click(object sender, RoutedEventArgs e)
    {
        if (_player is null) return;
        _player.Time = 0;
        // Restarting also resumes a paused video, so Start over always ends up playing.
        if (!_player.IsPlaying) _player.SetPause(false);
        ShowControls();
    }

    private void SeekBar_MouseDown(object sender, MouseButtonEventArgs e)
    {
        var player = _player;
        // Ignores the click when the player is missing, can't seek, or doesn't know its length
        // yet.
        if (player is not { IsSeekable: true, Length: > 0 }) return;
        // A click 300 units into a 1,200-wide bar gives 0.25, so a 2,400,000 ms video jumps to
        // 600,000 ms; the clamp keeps clicks on the bar's edges in range.
        var fraction = Math.Clamp(e.GetPosition(SeekBar).X / SeekBar.ActualWidth, 0, 1);
        player.Time = (long)(player.Length * fraction);
        UpdateProgress();
        ShowControls();
        e.Handled = true;
    }

    private void PlayNext_Click(object sender, RoutedEventArgs e) => PlayNext();
    private void StopHere_Click(object sender, RoutedEventArgs e)
    {
        // Stopping the countdown first keeps its next tick from replacing the page after the user
        // has chosen to leave.
        _nextTimer.Stop();
        App.Shell.Back();
    }

    private void Overlay_MouseMove(object sender, MouseEventArgs e)
    {
        var position = e.GetPosition(Overlay);
        var moved = (position - _lastMouse).Length;
        _lastMouse = position;

        // Ignore movement right after a click hid the controls, and movement that isn't real
        // input, so the controls don't come straight back.
        if (DateTime.Now < _ignoreMovesUntil || !RealInput.MouseMovedRecently)
        {
            _moveDistance = 0;
            return;
        }

        // A mouse arriving suddenly can report a cluster of tiny moves. Only treat sustained, or
        // large, movement as somebody deliberately using the mouse.
        if (DateTime.Now - _moveStarted > TimeSpan.FromMilliseconds(500))
        {
            _moveStarted = DateTime.Now;
            _moveDistance = 0;
        }
        _moveDistance += moved;
        if (_moveDistance < DeliberateMove) return;

        _moveDistance = 0;
        ShowControls();
    }
    private void Overlay_Click(object sender, MouseButtonEventArgs e)
    {
        // While the next-episode or error card is up, clicks on the picture are left to the card.
        if (NextCard.Visibility == Visibility.Visible || ErrorCard.Visibility == Visibility.Visible)
            return;

        // Clicks inside either bar only keep the controls up and never hide them.
        if (IsWithin(e.OriginalSource, TopBar) || IsWithin(e.OriginalSource, BottomBar))
        {
            ShowControls();
            return;
        }

        // Clicking the picture toggles the controls. After hiding them, briefly ignore the small
        // movement that often comes with the click so it doesn't bring them straight back.
        if (Controls.Visibility == Visibility.Visible)
        {
            HideControls(force: true);
            _lastMouse = e.GetPosition(Overlay);
            _ignoreMovesUntil = DateTime.Now.AddMilliseconds(500);
        }
        else
        {
            ShowControls();
        }
    }

    private static bool IsWithin(object source, DependencyObject container)
    {
        // Walks up the visual tree from the clicked element until it meets the container or runs
        // out of parents.
        for (var current = source as DependencyObject;
             current is not null;
             current = VisualTreeHelper.GetParent(current))
        {
            if (ReferenceEquals(current, container)) return true;
        }

        return false;
    }

    private void Overlay_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (!HandleKey(e)) return;
        e.Handled = true;
    }

    private void TogglePause()
    {
        // After the video has ended, pausing does nothing, so the next-episode card isn't
        // disturbed.
        if (_player is not { } player || _finished) return;
        // Passing IsPlaying pauses a playing video and resumes a paused one.
        player.SetPause(player.IsPlaying);
        ShowControls();
    }

    private void Seek(long deltaMs)
    {
        var player = _player;
        if (player is not { IsSeekable: true }) return;

        var target = Math.Max(0, player.Time + deltaMs);
        // Forward seeks stop 2 seconds before the end. On a 60,000 ms video at 55,000 ms, +30,000
        // lands at 58,000; at 5,000 ms, -10,000 lands at 0.
        if (player.Length > 0) target = Math.Min(target, player.Length - 2000);
        player.Time = target;
        UpdateProgress();
        ShowControls();
    }

    private void ChangeVolume(int delta)
    {
        if (_player is not { } player) return;
        // A negative reading, meaning the volume isn't known yet, is treated as 100. The result
        // stays between 0 and 150, so from 145 a step of +10 gives 150.
        var volume = Math.Clamp((player.Volume < 0 ? 100 : player.Volume) + delta, 0, 150);
        player.Volume = volume;
        ShowMessage(volume == 0 ? "Sound off" : $"Sound {volume}%");
    }

    private void ShowMessage(string text)
    {
        VolumeText.Text = text;
        VolumeBadge.Visibility = Visibility.Visible;
        // Restarting the timer gives each new message a full 1.5 seconds before the badge is
        // hidden.
        _volumeTimer.Stop();
        _volumeTimer.Start();
        ShowControls();
    }

    private void WhilePlaying()
    {
        // Screen time and the subtitle attempt only advance while the video is actually playing,
        // not while it is paused or buffering.
        if (_player is not { IsPlaying: true }) return;

        _ticksPlaying++;
        ApplySubtitleChoice();

        if (!ScreenTime.Enabled) return;
        // Each _uiTimer tick adds Tick, the timer's own interval.
        ScreenTime.AddWatched(Tick);

        // Warn once when there's not much left, rather than counting down on screen.
        if (!_warnedFiveMinutes &&
            ScreenTime.Remaining is { } remaining &&
            remaining <= TimeSpan.FromMinutes(5) &&
            remaining > TimeSpan.Zero)
        {
            _warnedFiveMinutes = true;
            // Rounds up to whole minutes, so 4 minutes 10 seconds left shows "5 minutes left
            // today".
            var minutes = Math.Max(1, (int)Math.Ceiling(remaining.TotalMinutes));
            ShowMessage(minutes == 1 ? "1 minute left today" : $"{minutes} minutes left today");
        }

        if (_timeUp is null && ScreenTime.Blocked() is { } reason)
        {
            _timeUp = reason;
            // With FinishCurrentVideo on, this video plays to its end; otherwise it stops now.
            if (App.Settings.FinishCurrentVideo)
            {
                ShowMessage("This is the last one for now");
            }
            else
            {
                _player.SetPause(true);
                // Replace rather than Back, so going back from the time-up page doesn't return to
                // this video.
                App.Shell.Replace(new TimeUpPage(reason));
            }
        }
    }

    /// <summary>
    /// Applies the saved subtitle choice (Settings → Subtitles) once the video's tracks have loaded,
    /// picking the track that names the wanted language and falling back to the first subtitle track.
    /// </summary>
    private void ApplySubtitleChoice()
    {
        if (_subtitlesApplied || _player is not { } player) return;

        var choice = App.Settings.Subtitles;
        // When the setting holds the enum's default value, the player's own subtitle selection is
        // left alone.
        if (choice == default) { _subtitlesApplied = true; return; }  // nothing to do

        // Entries with id -1 are left out so that only real subtitle tracks count.
        var tracks = player.SpuDescription.Where(t => t.Id != -1).ToArray();
        // With no tracks found it retries on later ticks, up to 10 playing ticks (about 5
        // seconds), then settles on turning subtitles off.
        if (tracks.Length == 0 && _ticksPlaying < 10) return;  // still loading — try again
        _subtitlesApplied = true;

        if (choice == SubtitleChoice.Off || tracks.Length == 0)
        {
            if (player.Spu != -1) player.SetSpu(-1);
            return;
        }

        var wanted = App.Settings.SubtitleLanguage?.Trim();
        var track = tracks[0];
        // The first track whose name contains the saved language, ignoring case, wins; without a
        // match or a saved language, the first track is used.
        if (!string.IsNullOrEmpty(wanted))
            foreach (var candidate in tracks)
                if (candidate.Name?.Contains(wanted, StringComparison.OrdinalIgnoreCase) == true)
                {
                    track = candidate;
                    break;
                }
        player.SetSpu(track.Id);
    }

    /// <summary>Subtitles button: step through the tracks the file actually has, with Off last.</summary>
    private void Subtitles_Click(object sender, RoutedEventArgs e)
    {
        if (_player is not { } player) return;

        var tracks = player.SpuDescription;
        // A list of one or fewer entries is treated as having no subtitles to step through.
        if (tracks.Length <= 1) { ShowMessage("No subtitles in this video"); return; }

        // When the current id isn't found, FindIndex gives -1, so the step lands on index 0; from
        // the last entry it wraps back to index 0.
        var current = Array.FindIndex(tracks, t => t.Id == player.Spu);
        var next = tracks[(current + 1) % tracks.Length];
        player.SetSpu(next.Id);
        ShowMessage(next.Id == -1 ? "Subtitles off" : "Subtitles: " + next.Name);
    }

    private void Audio_Click(object sender, RoutedEventArgs e)
    {
        if (_player is not { } player) return;

        // Unlike subtitles, only real audio tracks are cycled, so there is no off entry.
        var tracks = player.AudioTrackDescription.Where(t => t.Id != -1).ToArray();
        if (tracks.Length <= 1) { ShowMessage("Only one language in this video"); return; }

        var current = Array.FindIndex(tracks, t => t.Id == player.AudioTrack);
        var next = tracks[(current + 1) % tracks.Length];
        player.SetAudioTrack(next.Id);
        ShowMessage("Language: " + next.Name);
    }

    private int _speedIndex;
    /// <summary>
    /// Clicks step 1, 1.25, 1.5, 2, 0.75 and then back to 1, starting from index 0 at normal speed.
    /// </summary>
    private static readonly float[] Speeds = { 1f, 1.25f, 1.5f, 2f, 0.75f };

    private void Speed_Click(object sender, RoutedEventArgs e)
    {
        if (_player is not { } player) return;
        _speedIndex = (_speedIndex + 1) % Speeds.Length;
        var rate = Speeds[_speedIndex];
        player.SetRate(rate);
        var label = "Speed " + rate.ToString("0.##", CultureInfo.InvariantCulture) + "×";
        // The label is also kept in the button's Tag.
        SpeedButton.Tag = label;
        ShowMessage(label);
    }

    // --- Progress & UI
    private void UpdatePlayPauseButton()
    {
        var playing = _player?.IsPlaying ?? false;
        PlayPauseButton.Content = playing ? "\uE769" : "\uE768";
        PlayPauseButton.Tag = playing ? "Pause" : "Play";
        // Whenever playback stops, the controls are shown and the hide timer restarted;
        // HideControls keeps them up until playing resumes.
        if (!playing) ShowControls();
    }

    private void UpdateProgress()
    {
        var player = _player;
        if (player is null) return;

        var length = player.Length;
        var time = Math.Max(0, player.Time);

        // While the length is unknown (0 or less), the bar and time text keep their previous
        // values.
        if (length > 0)
        {
            SeekFill.Width = SeekBar.ActualWidth * Math.Clamp((double)time / length, 0, 1);
            TimeText.Text = $"{Format(time)} / {Format(length)}";
        }
    }

    private static string Format(long ms)
    {
        var span = TimeSpan.FromMilliseconds(ms);
        // Shows hours only when needed: 3,725,000 ms gives "1:02:05", and 65,000 ms gives "1:05".
        return span.TotalHours >= 1 ? span.ToString(@"h\:mm\:ss") : span.ToString(@"m\:ss");
    }

    private void ShowControls()
    {
        Controls.Visibility = Visibility.Visible;
        Overlay.Cursor = null;
        // Restarting the hide timer on each call means the controls stay up until there has been
        // no activity for one full interval.
        _hideTimer.Stop();
        _hideTimer.Start();
    }

    private void HideControls(bool force = false)
    {
        // Stopping the timer here means a paused video keeps its controls until the next
        // ShowControls call.
        _hideTimer.Stop();
        // Keep the controls on screen while the video isn't playing.
        if (!force)
        {
            if (_player?.IsPlaying != true) return;
        }
        Controls.Visibility = Visibility.Collapsed;
        Overlay.Cursor = Cursors.None;
    }

    private long CurrentTicks()
    {
        // Once finished, the full run time is reported, or 0 if the item has none.
        if (_finished) return _item.RunTimeTicks ?? 0;
        var time = _player?.Time ?? -1;
        // Before the player knows its time (-1), the resume offset is reported instead.
        return time < 0 ? _startTicks : time * TicksPerMs;
    }

    // --- Finishing, the next episode, errors
    private async void OnFinished()
    {
        // Guards against a second end event, and OnFinished is async void, so this flag is what
        // keeps the work from running twice.
        if (_finished) return;
        _finished = true;
        _uiTimer.Stop();
        _reportTimer.Stop();

        // Reports the full run time so the server sees the item as watched.
        ReportStopped(_item.RunTimeTicks ?? CurrentTicks());

        // If the time ran out while playing, or is up now, go to the time-up page.
        if ((_timeUp ?? ScreenTime.Blocked()) is { } reason)
        {
            App.Shell.Replace(new TimeUpPage(reason));
            return;
        }

        if (_item.IsEpisode && _item.SeriesId is { } seriesId && App.Settings.AutoPlayNextEpisode)
        {
            try
            {
                _next = await App.Jellyfin.GetNextEpisodeAsync(App.Settings.UserId, seriesId, _item.Id);
            }
            catch (Exception ex)
            {
                // A failed lookup leaves _next null, so the page simply goes back.
                Log.Error("Could not look up the next episode", ex);
            }
        }

        if (_next is null)
        {
            App.Shell.Back();
            return;
        }

        Controls.Visibility = Visibility.Collapsed;
        Overlay.Cursor = null;

        NextTitle.Text = _next.Name;
        NextImage.ImageSource = UrlToImageConverter.Load(App.Jellyfin.PrimaryImage(_next, 800));
        // The card shows 10 and then counts 9 to 1 on each one-second tick, starting the next
        // episode on the tenth tick.
        _countdown = NextEpisodeCountdown;
        NextCountdown.Text = $"Starting in {_countdown}…";
        NextCard.Visibility = Visibility.Visible;
        _nextTimer.Start();
    }

    private void CountdownTick()
    {
        if (--_countdown <= 0) PlayNext();
        else NextCountdown.Text = $"Starting in {_countdown}…";
    }

    private void PlayNext()
    {
        _nextTimer.Stop();
        // The next episode is built with resume off, so it always starts from the beginning.
        if (_next is { } next) App.Shell.Replace(new PlayerPage(next, resume: false));
    }

    private void OnPlaybackError()
    {
        Log.Error($"Playback failed for '{_item.Name}' ({_item.Id})");
        LoadingDots.Visibility = Visibility.Collapsed;
        Controls.Visibility = Visibility.Collapsed;
        Overlay.Cursor = null;
        _hideTimer.Stop();
        ErrorCard.Visibility = Visibility.Visible;
    }

    private void ReportProgress()
    {
        // Progress is reported only while a player exists and a server client is available.
        if (_player is not { } player || App.Jellyfin is not { } client) return;
        var ticks = CurrentTicks();
        var paused = !player.IsPlaying;
        Fire(() => client.ReportProgressAsync(_item.Id, ticks, _playSessionId, paused));
    }

    private void ReportStopped(long ticks)
    {
        // Only the first stop is reported, whichever of OnFinished or OnHidden reaches it first.
        if (_stopReported || !App.Settings.RememberProgress || App.Jellyfin is not { } client) return;
        _stopReported = true;
        Fire(() => client.ReportStoppedAsync(_item.Id, ticks, _playSessionId));
    }

    /// <summary>
    /// Starts a report without awaiting it in the caller and logs any failure, so a network error
    /// never reaches the UI thread as an exception.
    /// </summary>
    private static async void Fire(Func<Task> report)
    {
        try { await report(); }
        catch (Exception ex) { Log.Error("Playback report failed", ex); }
    }

}
