/*
 * Runs Updater.InstallAsync once, when the page is first shown, and draws its progress as a bar
 * and a percentage. On failure it shows the returned message and turns Cancel into Back. Hiding
 * the page, or pressing Cancel during the install, cancels the same token.
 */
using System.Windows;
using System.Windows.Controls;
using Thirai.Services;

namespace Thirai.Views;

///Downloads the new version and replaces Thirai.
public partial class UpdatePage : UserControl, IPage
{
    bool _started, _done;
    readonly CancellationTokenSource _cancel = new();

    public UpdatePage()
    {
        InitializeComponent();
        // Updater.Available must be set before this page is built.
        var version = Updater.Available!;
        TitleText.Text = Updater.IsRepair ? "Repairing Thirai" : "Getting the new Thirai";
        BodyText.Text = $"Version {version}. Thirai will close for a moment and open again by itself. " +
                        "Everything stays as it is.";
    }

    public async void OnShown()
    {
        if (_started) return;
        _started = true;

        var error = await Updater.InstallAsync(new Progress<double>(p =>
        {
            // p is a fraction, so 0.42 fills 42% of the area's width and shows "42%".
            ProgressFill.Width = ProgressArea.ActualWidth * Math.Clamp(p, 0, 1);
            PercentText.Text = $"{p:0%}";
        }), _cancel.Token);

        if (error is null) return;          //Installed: the app restarts from here
        _done = true;
        Icon.Text = "\uE783";
        TitleText.Text = "The new version isn't installed";
        BodyText.Text = error;
        ProgressArea.Visibility = PercentText.Visibility = Visibility.Collapsed;
        CancelButton.Content = "Back";
    }

    public void OnHidden() => _cancel.Cancel();

    void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (_done) App.Shell.Back();
        else _cancel.Cancel();
    }
}
