using System.Windows;
using System.Windows.Controls;

namespace Elvofen.Desktop.Controls;

/// <summary>How a badge is colored: fine, needs a look, failed, or nothing to say.</summary>
public enum BadgeKind { Ok, Warn, Bad, Off }

/// <summary>
/// A small colored label. Its background is the theme brush "Badge{Kind}Brush", taken as a
/// resource reference so it follows a theme change.
/// </summary>
public sealed class Badge : Border
{
    public static readonly DependencyProperty KindProperty = DependencyProperty.Register(
        nameof(Kind), typeof(BadgeKind), typeof(Badge),
        new PropertyMetadata(BadgeKind.Off, (d, _) => ((Badge)d).ApplyKind()));

    public static readonly DependencyProperty TextProperty = DependencyProperty.Register(
        nameof(Text), typeof(string), typeof(Badge),
        new PropertyMetadata("", (d, e) => ((Badge)d)._text.Text = (string)e.NewValue));

    private readonly TextBlock _text = new() { FontSize = 11 };

    public Badge()
    {
        CornerRadius = new CornerRadius(3);
        Padding = new Thickness(6, 1, 6, 1);
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Center;
        _text.SetResourceReference(TextBlock.ForegroundProperty, "BadgeTextBrush");
        Child = _text;
        ApplyKind();
    }

    public BadgeKind Kind
    {
        get => (BadgeKind)GetValue(KindProperty);
        set => SetValue(KindProperty, value);
    }

    public string Text
    {
        get => (string)GetValue(TextProperty);
        set => SetValue(TextProperty, value);
    }

    private void ApplyKind() => SetResourceReference(BackgroundProperty, $"Badge{Kind}Brush");
}
