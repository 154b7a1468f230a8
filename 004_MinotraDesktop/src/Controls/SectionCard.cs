/*
 * A collapsible card whose header button toggles IsCollapsed, with the chevron glyph and the
 * content's visibility following that value. When CardKey is set and AppServices.Instance exists,
 * the collapsed state is read from Settings.CollapsedSections when the template is applied. It is
 * written back on each toggle, with the save debounced through SettingsSaveDebouncer. Template
 * parts are looked up in OnApplyTemplate, so chevron and content updates do nothing before a
 * template is applied.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Minotra.Desktop.Services;

namespace Minotra.Desktop.Controls;

public class SectionCard : ContentControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(SectionCard), new PropertyMetadata(TeleText.Empty));

    public static readonly DependencyProperty ActionsProperty =
        DependencyProperty.Register(nameof(Actions), typeof(object), typeof(SectionCard), new PropertyMetadata(null));

    public static readonly DependencyProperty SectionBrushProperty =
        DependencyProperty.Register(nameof(SectionBrush), typeof(Brush), typeof(SectionCard), new PropertyMetadata(null));

    public static readonly DependencyProperty CardKeyProperty =
        DependencyProperty.Register(nameof(CardKey), typeof(string), typeof(SectionCard), new PropertyMetadata(null));

    public static readonly DependencyProperty IsCollapsedProperty =
        DependencyProperty.Register(nameof(IsCollapsed), typeof(bool), typeof(SectionCard),
            new PropertyMetadata(false, OnIsCollapsedChanged));

    private TextBlock? _chevron;

    static SectionCard()
    {
        // Points the default style lookup at this type, so a theme style keyed by SectionCard
        // supplies the template.
        DefaultStyleKeyProperty.OverrideMetadata(typeof(SectionCard),
            new FrameworkPropertyMetadata(typeof(SectionCard)));
    }

    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public object? Actions { get => GetValue(ActionsProperty); set => SetValue(ActionsProperty, value); }
    public Brush? SectionBrush { get => (Brush?)GetValue(SectionBrushProperty); set => SetValue(SectionBrushProperty, value); }
    /// <summary>Settings key for persisting expander state; null disables persistence.</summary>
    public string? CardKey { get => (string?)GetValue(CardKeyProperty); set => SetValue(CardKeyProperty, value); }
    public bool IsCollapsed { get => (bool)GetValue(IsCollapsedProperty); set => SetValue(IsCollapsedProperty, value); }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _chevron = GetTemplateChild("PART_Chevron") as TextBlock;
        if (GetTemplateChild("PART_Header") is Button header)
            header.Click += (_, _) => Toggle();
        // A stored value overrides any IsCollapsed set in markup. If the key has no entry, the
        // current value stays.
        if (CardKey is { } key && AppServices.Instance is { } app
            && app.Settings.CollapsedSections.TryGetValue(key, out var stored))
            IsCollapsed = stored;
        // This call is explicit because the change callback may never have reached the parts. That
        // happens when IsCollapsed was set before the template existed or already matched the
        // stored value.
        ApplyChevron();
    }

    private void Toggle()
    {
        IsCollapsed = !IsCollapsed;
        if (CardKey is { } key && AppServices.Instance is { } app)
        {
            app.Settings.CollapsedSections[key] = IsCollapsed;
            // Only toggles made through the header are persisted. Setting IsCollapsed directly
            // changes the view but not the stored entry.
            SettingsSaveDebouncer.RequestSave();
        }
    }

    private static void OnIsCollapsedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is SectionCard card) card.ApplyChevron();
    }

    private void ApplyChevron()
    {
        if (_chevron is null) return;
        if (IsCollapsed)
        {
            _chevron.Text = "▸";
            // PART_Content is looked up on every call rather than cached like the chevron.
            if (GetTemplateChild("PART_Content") is ContentPresenter collapsed)
                collapsed.Visibility = Visibility.Collapsed;
        }
        else
        {
            _chevron.Text = "▾";
            if (GetTemplateChild("PART_Content") is ContentPresenter expanded)
                expanded.Visibility = Visibility.Visible;
        }
    }
}
