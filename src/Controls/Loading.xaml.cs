namespace Thirai.Controls;

/// <summary>Three dots shown while something loads.</summary>
public partial class Loading
{
    /// <summary>
    /// Only the markup; the dots are drawn there.
    /// </summary>
    public Loading() => InitializeComponent();
}
