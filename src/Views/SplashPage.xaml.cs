using System.IO;
using System.Media;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Thirai.Views;

/// <summary>
/// The opening splash — a "thirai" (curtain) intro.
///
/// The curtains part, the logo steps up and lights up, the wordmark, tagline and
/// credits rise in, then the words fade and the logo flies at the viewer as the
/// page fades out and hands over to the start page.
/// </summary>
public partial class SplashPage : IPage
{
    public static readonly Color Dark = Color.FromRgb(0x0B, 0x06, 0x05);
    public static readonly Color Light = Color.FromRgb(0xD9, 0xC4, 0xA8);

    /// <summary>
    /// Times in seconds from the start of the intro; the curtains run from 0.25 to 1.35 s and the
    /// whole intro ends at 4.10 s.
    /// </summary>
    private const double CurtainsOpen = 0.25, CurtainsOpened = 1.35,
        PlayPop = 1.15, ScreenLights = 1.45,
        FlyIn = 3.50, End = 4.10;

    private SoundPlayer? _sound;
    private bool _finished;

    public SplashPage()
    {
        InitializeComponent();

        TaglineText.Text = "Jellyfin client";
        PoweredByLabel.Text = Spaced("POWERED BY");
        PoweredByName.Text = "ValvoRio";
        DeveloperLabel.Text = Spaced("DEVELOPED BY");
        DeveloperName.Text = "SelveDor";
        CopyrightText.Text = Spaced(About.Copyright);

        // Played on Loaded so ActualWidth is known when the curtain travel is worked out.
        Loaded += (_, _) => Play();
        // A click or any key skips the rest of the intro.
        MouseLeftButtonUp += (_, _) => Finish();
    }

    // Letter-spacing without a WPF rendering glitch: hair spaces between letters.
    private static string Spaced(string text)
        => string.Join('\u200A', text.ToCharArray());

    public bool HandleKey(KeyEventArgs e)
    {
        Finish();
        return true;
    }

    public void OnHidden() => StopSound();

    private void Play()
    {
        if (App.Settings.OpeningSound)
            StartSound();

        // Each curtain covers half the width, so half plus a 40 px margin moves it fully off
        // screen; at 1280 px wide that is 680 px.
        var gap = ActualWidth / 2 + 40;
        var open = new CubicEase { EasingMode = EasingMode.EaseInOut };
        var settle = new QuadraticEase { EasingMode = EasingMode.EaseOut };

        // The curtains part.
        Animate(LeftShift, TranslateTransform.XProperty, 0, -gap, CurtainsOpen, CurtainsOpened, open);
        Animate(RightShift, TranslateTransform.XProperty, 0, gap, CurtainsOpen, CurtainsOpened, open);

        // The logo steps up and the play mark pops in.
        Animate(LogoBox, UIElement.OpacityProperty, 0, 1, 0.3, 1.0);
        Animate(LogoScale, ScaleTransform.ScaleXProperty, 0.82, 1, 0.3, 1.6, settle);
        Animate(LogoScale, ScaleTransform.ScaleYProperty, 0.82, 1, 0.3, 1.6, settle);
        var pop = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.6 };
        Animate(PlayScale, ScaleTransform.ScaleXProperty, 0, 1, PlayPop, ScreenLights, pop);
        Animate(PlayScale, ScaleTransform.ScaleYProperty, 0, 1, PlayPop, ScreenLights, pop);

        // The glow lights up behind the logo.
        Animate(Glow, UIElement.OpacityProperty, 0, 1, ScreenLights, 1.7);

        // The wordmark rises into place, then the tagline and the credits.
        Animate(Wordmark, UIElement.OpacityProperty, 0, 1, 1.5, 2.0);
        Animate(WordmarkShift, TranslateTransform.YProperty, 30, 0, 1.5, 2.1, settle);
        Animate(TaglineText, UIElement.OpacityProperty, 0, 1, 1.8, 2.3);
        Animate(Credits, UIElement.OpacityProperty, 0, 1, 2.0, 2.6);

        // The words fade out.
        foreach (var element in new UIElement[] { Wordmark, TaglineText, Credits })
            Animate(element, UIElement.OpacityProperty, null, 0, 3.4, 3.65);

        // The logo flies at the viewer while the page fades.
        var accelerate = new QuadraticEase { EasingMode = EasingMode.EaseIn };
        // Scale 9 makes the logo far bigger than the screen as the page fades.
        Animate(LogoScale, ScaleTransform.ScaleXProperty, null, 9, FlyIn, End, accelerate);
        Animate(LogoScale, ScaleTransform.ScaleYProperty, null, 9, FlyIn, End, accelerate);
        // The fade's completion ends the intro, exactly as a skip does.
        Animate(Show, UIElement.OpacityProperty, 1, 0, 3.7, End,
            null, (_, _) => Finish());
    }

    private static void Animate(IAnimatable target, DependencyProperty property,
        double? from, double to, double start, double end,
        IEasingFunction? ease = null, EventHandler? done = null)
    {
        var animation = new DoubleAnimation
        {
            From = from,
            To = to,
            BeginTime = TimeSpan.FromSeconds(start),
            Duration = TimeSpan.FromSeconds(end - start),
            EasingFunction = ease
        };
        if (done is not null)
            animation.Completed += done;
        // Compose lets a later animation on the same property, like the fly-in scale, follow the
        // earlier one rather than replace it.
        target.BeginAnimation(property, animation, HandoffBehavior.Compose);
    }

    private void StartSound()
    {
        try
        {
            var resource = Application.GetResourceStream(new Uri("pack://application:,,,/Assets/opening.wav"));
            _sound = new SoundPlayer(resource!.Stream);
            _sound.Play();
        }
        catch (Exception exception)
        {
            // A missing or broken sound is logged and the intro plays silently.
            Services.Log.Error("Could not play the opening sound", exception);
        }
    }

    private void StopSound()
    {
        _sound?.Stop();
        _sound?.Dispose();
        _sound = null;
    }

    public void Finish()
    {
        // Finish can be reached by a skip and again by the fade completing; it runs only once.
        if (_finished)
            return;
        _finished = true;

        StopSound();
        // If a skip has already left this page, the start page is not opened a second time.
        if (ReferenceEquals(App.Shell.Current, this))
            App.Shell.GoToStart();
    }
}
