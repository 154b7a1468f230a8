/*
 * A templated content card that raises PopOutRequested when its template's PART_PopOut button is
 * clicked, and whose Pulse method briefly flashes the PART_Root border in a given color.
 * OnApplyTemplate must run before Pulse, because Pulse does nothing until the root border has been
 * found.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace Minotra.Desktop.Controls;

public class DashCard : ContentControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(DashCard), new PropertyMetadata(TeleText.Empty));

    public static readonly DependencyProperty CanPopOutProperty =
        DependencyProperty.Register(nameof(CanPopOut), typeof(bool), typeof(DashCard), new PropertyMetadata(false));

    public event EventHandler? PopOutRequested;

    private Border? _root;
    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public bool CanPopOut { get => (bool)GetValue(CanPopOutProperty); set => SetValue(CanPopOutProperty, value); }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        if (GetTemplateChild("PART_PopOut") is Button btn)
            btn.Click += (_, _) => PopOutRequested?.Invoke(this, EventArgs.Empty);
        _root = GetTemplateChild("PART_Root") as Border;
    }

    public void Pulse(Color color, int durationMs = 1000)
    {
        if (_root is null) return;

        var brush = new SolidColorBrush(color);
        _root.BorderBrush = brush;

        // Opacity goes from 1 to 0 over durationMs, changing fast at first and slowing toward the
        // end.
        var anim = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(durationMs))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
        };
        // When the fade ends, the border is bound back to the DucatiBorder resource rather than a
        // fixed brush, so later resource changes still reach it.
        anim.Completed += (_, _) => _root.SetResourceReference(Border.BorderBrushProperty, "DucatiBorder");
        brush.BeginAnimation(SolidColorBrush.OpacityProperty, anim);
    }
}
