using System.Windows;
using System.Windows.Media;
using Thirai.Services;

namespace Thirai.Controls;

/// <summary>Who should be called: each person with their picture and a number to ring.</summary>
public partial class HelpContactsView
{
    public HelpContactsView() => InitializeComponent();

    /// <summary>A card ready to show: the pictures decoded once, when the page is drawn.</summary>
    public sealed record ContactCard(string Name, string? Phone, ImageSource? Photo)
    {
        /// <summary>What goes inside the circle when there is no picture: their own initial.</summary>
        public string Initial => Name.Length == 0 ? "?"
            : char.ToUpper(Name[0], System.Globalization.CultureInfo.CurrentCulture).ToString();

        public bool HasPhone => !string.IsNullOrWhiteSpace(Phone);
    }

    /// <summary>False when nobody is listed, so the caller shows its "ask someone" text.</summary>
    public bool Refresh()
    {
        // A contact with neither a name nor a phone is dropped; one with only a phone still shows,
        // with "?" as its initial.
        var cards = App.Settings.HelpContacts
            .Where(c => !string.IsNullOrWhiteSpace(c.Name) || !string.IsNullOrWhiteSpace(c.Phone))
            .Select(c => new ContactCard(
                c.Name.Trim(),
                c.Phone?.Trim(),
                PhotoStore.Load(c.Photo, 400)))
            .ToList();
        Cards.ItemsSource = cards;
        // Hides itself when empty as well as telling the caller, so an empty list takes up no
        // space.
        Visibility = cards.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        return cards.Count > 0;
    }
}
