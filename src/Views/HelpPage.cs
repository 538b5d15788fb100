using System.Windows.Controls;
using Thirai.Services;

namespace Thirai.Views;

public partial class HelpPage : UserControl, IPage
{
    public HelpPage()
    {
        InitializeComponent();
    }

    public void OnShown()
    {
        // Read again each time the page is opened.
        if (!Contacts.Refresh())
        {
            // Shown only when Refresh reports no contacts.
            IntroText.Text = "Ask someone nearby for help.";
        }
    }
}
