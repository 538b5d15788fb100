using System.Windows;
using Thirai.Services;

namespace Thirai.Views;

/// <summary>
/// The gentle "that's enough" page: the show stops with an explanation the child
/// can read, an OK button, and a grown-up's PIN for more time.
/// </summary>
public partial class TimeUpPage : IPage
{
    public TimeUpPage(Services.TimeUpReason reason)
    {
        InitializeComponent();

        if (reason == Services.TimeUpReason.OutsideHours)
        {
            // Outside the allowed viewing hours.
            TitleText.Text = "It's resting time";
            // Without a known start hour, no clock time is promised.
            BodyText.Text = ScreenTime.AllowedFrom is { } from
                ? $"You can watch again at {DateTime.Today.Add(from):h:mm tt}."
                : "You can watch again later.";
        }
        else
        {
            TitleText.Text = "That's all for today!";
            BodyText.Text = "Time for something else. You can watch again tomorrow.";
        }
    }

    /// <summary>A little extra, handed over by the grown-up with their PIN.</summary>
    private static readonly TimeSpan ExtraTime = TimeSpan.FromMinutes(30);

    private void Ok_Click(object sender, RoutedEventArgs e)
        => App.Shell.Home();

    private void MoreTime_Click(object sender, RoutedEventArgs e)
        => App.Shell.Navigate(new PinPage(PinMode.Verify, () =>
        {
            ScreenTime.GrantExtra(ExtraTime);
            App.Shell.Home();
        }));
}
