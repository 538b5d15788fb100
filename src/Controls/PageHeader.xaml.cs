/*
 * Top bar for inner pages: a title, back and home buttons, and a search button. Search is shown or
 * hidden once on Loaded, so ShowSearch must be set before then, as in XAML; a later change waits
 * for the next load.
 */
using System.Windows;
using Thirai.Services;
using Thirai.Views;

namespace Thirai.Controls;

public partial class PageHeader
{
    public bool ShowSearch { get; set; } = true;

    public string Title
    {
        get => TitleText.Text;
        set => TitleText.Text = value;
    }

    public PageHeader()
    {
        InitializeComponent();
        Loaded += (_, _) => SearchButton.Visibility =
            Features.Search && ShowSearch ? Visibility.Visible : Visibility.Collapsed;
    }

    private void Back_Click(object sender, System.Windows.RoutedEventArgs e) => App.Shell.Back();
    private void Home_Click(object sender, System.Windows.RoutedEventArgs e) => App.Shell.Home();
    private void Search_Click(object sender, System.Windows.RoutedEventArgs e)
        => App.Shell.Navigate(new SearchPage());
}
