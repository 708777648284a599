/*
 * Builds the app mark in code as a horizontal panel holding a round 44-pixel badge with an icon
 * glyph and a text label, and lets the Viewbox base scale that panel to the space it gets. The
 * constructor builds the panel once, and every change of IsLight builds it again, because the
 * label's brush is chosen only inside Build.
 */
using System.Windows;
using System.Windows.Controls;

namespace Messenger.Desktop;

public enum BrandMarkMode
{
    Icon,
    Wordmark,
    Full,
}

/// <summary>
/// The app's mark: a round chat glyph and the wordmark, scaled to the size it is given. IsLight
/// draws the wordmark for dark backgrounds.
/// </summary>
public sealed class BrandMark : Viewbox
{
    /// <summary>
    /// The default of false gives the dark label; the callback replaces the whole Child rather than
    /// changing one brush.
    /// </summary>
    public static readonly DependencyProperty IsLightProperty = DependencyProperty.Register(nameof(IsLight),
        typeof(bool), typeof(BrandMark), new PropertyMetadata(false, (mark, _) => ((BrandMark)mark).Build()));

    public BrandMark() => Build();

    public bool IsLight { get => (bool)GetValue(IsLightProperty); set => SetValue(IsLightProperty, value); }

    /// <summary>
    /// Creates new elements on each call and assigns them to Child, so the previous panel is
    /// dropped.
    /// </summary>
    private void Build()
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal };
        // A corner radius of 22, half of the 44 width and height, turns the square border into a
        // circle.
        panel.Children.Add(new Border
        {
            Width = 44, Height = 44, CornerRadius = new CornerRadius(22),
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x25, 0xD3, 0x66)),
            Child = new TextBlock { Text = "\uE8BD", FontFamily = new System.Windows.Media.FontFamily("Segoe MDL2 Assets"), FontSize = 22,
                Foreground = System.Windows.Media.Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        });
        panel.Children.Add(new TextBlock
        {
            Text = "Messenger", FontSize = 30, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0, 0, 0),
            Foreground = IsLight ? System.Windows.Media.Brushes.White : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x11, 0x1B, 0x21)),
        });
        Child = panel;
    }
}
