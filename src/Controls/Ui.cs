using System.Windows;

namespace Thirai.Controls;

/// <summary>
/// An attached diameter, so XAML can size a round element from one value.
/// </summary>
public static class Ui
{
    /// <summary>
    /// 88 is used wherever the diameter is not set; it is only a stored value, and the markup must
    /// bind Width and Height to it itself.
    /// </summary>
    public static readonly DependencyProperty DiameterProperty = DependencyProperty.RegisterAttached(
        "Diameter", typeof(double), typeof(Ui), new FrameworkPropertyMetadata(88.0));

    public static double GetDiameter(DependencyObject o) => (double)o.GetValue(DiameterProperty);
    public static void SetDiameter(DependencyObject o, double value) => o.SetValue(DiameterProperty, value);
}
