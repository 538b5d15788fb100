/*
 * Collects a numeric admin PIN from on-screen buttons or keyboard keys, which both go through
 * Press. Press edits the entered digits and shows one dot per digit. On ok, Verify mode checks the
 * entry against the saved hash and salt, subject to Pin's lockout. Create mode needs the same PIN
 * typed twice before it stores a new hash and salt and saves the settings. Either success runs the
 * caller's callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Thirai.Services;

namespace Thirai.Views;

public enum PinMode { Create, Verify }

/// <summary>
/// The admin PIN as an on-screen number pad. "Create" asks twice before saving so a mistake can't
/// lock the admin out; "Verify" checks the entry against the saved PIN.
/// </summary>
public partial class PinPage : UserControl, IPage
{
    private const int MinLength = 4;
    private const int MaxLength = 8;
    private readonly PinMode _mode;
    private readonly Action _onSuccess;
    private string _entered = "";
    private string? _firstEntry;

    public PinPage(PinMode mode, Action onSuccess)
    {
        InitializeComponent();
        _mode = mode;
        _onSuccess = onSuccess;
        ResetPrompt();
    }

    public void OnShown() => CancelButton.Visibility = App.Shell.CanGoBack ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>Numbers map to the pad so a keyboard behaves exactly like the on-screen buttons.</summary>
    public bool HandleKey(KeyEventArgs e)
    {
        // The digit is the key's offset within its range: D7 minus D0 gives 7, and NumPad3 gives
        // 3. Other keys give -1.
        var digit = e.Key switch
        {
            >= Key.D0 and <= Key.D9 => (e.Key - Key.D0),
            >= Key.NumPad0 and <= Key.NumPad9 => (e.Key - Key.NumPad0),
            _ => -1
        };

        if (digit >= 0)
        {
            Press(digit.ToString());
        }
        else if (e.Key == Key.Back)
        {
            Press("del");
        }
        else if (e.Key == Key.Enter)
        {
            Press("ok");
        }
        else
        {
            // Any other key returns false, leaving it unspent for the shell.
            return false;
        }

        return true;
    }

    private void Key_Click(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is Button button)
        {
            // Tag is read before Content, so a button can send "del" or "ok" while showing other
            // content. A button with neither sends an empty string, which adds nothing.
            Press(button.Tag as string ?? button.Content as string ?? "");
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => App.Shell.Back();

    private void Press(string key)
    {
        if (key == "del")
        {
            if (_entered.Length > 0)
            {
                _entered = _entered[..^1];
            }
        }
        else if (key == "ok")
        {
            Submit();
            return;
        }
        else if (_entered.Length < MaxLength)
        {
            _entered += key;
        }

        Dots.Text = new string('●', _entered.Length);
    }

    private void Submit()
    {
        var settings = App.Settings;

        if (_mode == PinMode.Verify)
        {
            // During a lockout the entry isn't checked at all. The wait is rounded up, so 12.3
            // seconds left shows as 13.
            if (Pin.LockedFor > TimeSpan.Zero)
            {
                Fail($"Too many tries. Wait {Math.Ceiling(Pin.LockedFor.TotalSeconds)} seconds.");
            }
            else if (settings.HasPin && Pin.Verify(_entered, settings.PinHash, settings.PinSalt))
            {
                Log.Info("Admin settings opened");
                _onSuccess();
            }
            else
            {
                // LockedFor is read again after the failed check, and a positive value picks the
                // wait message.
                Fail(Pin.LockedFor > TimeSpan.Zero ? "Too many tries. Wait a minute." : "That's not right. Try again.");
            }

            return;
        }

        // This minimum applies only to Create, and to both the first entry and the confirmation.
        if (_entered.Length < MinLength)
        {
            Fail($"Use at least {MinLength} numbers.");
            return;
        }

        if (_firstEntry is null)
        {
            // The first valid entry is kept and the pad is cleared for the confirmation.
            _firstEntry = _entered;
            _entered = "";
            Dots.Text = "";
            TitleText.Text = "Type the same PIN again";
            HintText.Text = "Just to be sure.";
        }
        else if (_firstEntry != _entered)
        {
            // A mismatch throws away the first entry, so both must be typed again. keepHint leaves
            // the mismatch message in place of the default hint.
            _firstEntry = null;
            Fail("Those didn't match. Let's start again.");
            ResetPrompt(keepHint: true);
        }
        else
        {
            (settings.PinHash, settings.PinSalt) = Pin.Create(_entered);
            // The new hash and salt are saved before the callback runs, so whatever screen it
            // opens sees the stored PIN.
            App.Store.Save();
            Log.Info("Admin PIN set");
            _onSuccess();
        }
    }

    private void Fail(string message)
    {
        // Every failure clears the digits, so the next try starts from an empty pad.
        _entered = "";
        Dots.Text = "";
        HintText.Text = message;
    }

    private void ResetPrompt(bool keepHint = false)
    {
        if (_mode == PinMode.Verify)
        {
            TitleText.Text = "Admin PIN";
            HintText.Text = "Enter the admin PIN to change settings.";
        }
        else
        {
            TitleText.Text = App.Settings.HasPin ? "Choose a new admin PIN" : "Welcome to Thirai! Choose an admin PIN";
            if (!keepHint)
            {
                HintText.Text = $"{MinLength}–{MaxLength} numbers. You'll need it to change settings. Keep it to yourself.";
            }
        }
    }
}
