/*
 * Shows a full-screen notice chosen by MessageKind. Offline gets the sleeping text and a 20-second
 * timer that sends the shell back to the start. Every other kind gets the setup prompt, with the
 * retry button hidden and the setup button shown. The timer runs only while the page is on screen:
 * it starts in OnShown and stops in OnHidden.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Thirai.Controls;
using Thirai.Services;

namespace Thirai.Views;

public enum MessageKind { Offline, NeedsSetup, Updated }

/// <summary>A full-screen notice for when Thirai can't do its job: the box is asleep, or nobody has set it up.</summary>
public partial class MessagePage : UserControl, IPage
{
    private readonly DispatcherTimer _retry = new() { Interval = TimeSpan.FromSeconds(20) };

    public MessagePage(MessageKind kind)
    {
        InitializeComponent();

        if (kind == MessageKind.Offline)
        {
            Face.Text = "z z z";
            TitleText.Text = "The TV box is sleeping";
            BodyText.Text = "We'll try again in a moment.";
            _retry.Tick += (_, _) => App.Shell.GoToStart();
        }
        else
        {
            Face.Text = "?";
            TitleText.Text = "Almost ready!";
            BodyText.Text = "Ask for help to set up Thirai.";
            RetryButton.Visibility = Visibility.Collapsed;
            SetupButton.Visibility = Visibility.Visible;
        }
    }

    public void OnShown()
    {
        // A visible retry button marks the Offline kind, so only that page starts the timer.
        if (RetryButton.Visibility == Visibility.Visible)
        {
            _retry.Start();
        }

        HelpTitle.Visibility = Contacts.Refresh() ? Visibility.Visible : Visibility.Collapsed;
    }

    public void OnHidden() => _retry.Stop();

    private void Retry_Click(object sender, RoutedEventArgs e) => App.Shell.GoToStart();

    private void Setup_Click(object sender, RoutedEventArgs e) => App.Shell.OpenAdmin();
}
