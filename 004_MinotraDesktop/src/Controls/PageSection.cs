/*
 * A content control that only declares dependency properties for a section's title, brush, summary
 * accent, summary, description and whether to wrap it in a card. It has no logic of its own, so
 * how these values appear depends on the style applied to it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Minotra.Desktop.Controls;

public class PageSection : ContentControl
{
    /// <summary>
    /// These CLR wrappers only forward to the dependency properties. Bindings and styles set the
    /// properties directly, so any extra logic placed in a setter would be bypassed by them.
    /// </summary>
    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public System.Windows.Media.Brush? SectionBrush
    {
        get => (System.Windows.Media.Brush?)GetValue(SectionBrushProperty);
        set => SetValue(SectionBrushProperty, value);
    }

    public string SummaryAccent
    {
        get => (string)GetValue(SummaryAccentProperty);
        set => SetValue(SummaryAccentProperty, value);
    }

    public string Summary
    {
        get => (string)GetValue(SummaryProperty);
        set => SetValue(SummaryProperty, value);
    }

    public string Description
    {
        get => (string)GetValue(DescriptionProperty);
        set => SetValue(DescriptionProperty, value);
    }

    public bool WrapInCard
    {
        get => (bool)GetValue(WrapInCardProperty);
        set => SetValue(WrapInCardProperty, value);
    }

    /// <summary>
    /// Unlike SectionCard, this control does not override the default style key. It therefore keeps
    /// ContentControl's default style unless a style is set on it explicitly.
    /// </summary>
    public PageSection()
    {
    }

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(
            nameof(Title),
            typeof(string),
            typeof(PageSection),
            new PropertyMetadata(TeleText.Empty));

    public static readonly DependencyProperty SectionBrushProperty =
        DependencyProperty.Register(
            nameof(SectionBrush),
            typeof(Brush),
            typeof(PageSection),
            new PropertyMetadata(null));

    public static readonly DependencyProperty SummaryAccentProperty =
        DependencyProperty.Register(
            nameof(SummaryAccent),
            typeof(string),
            typeof(PageSection),
            new PropertyMetadata(TeleText.Empty));

    public static readonly DependencyProperty SummaryProperty =
        DependencyProperty.Register(
            nameof(Summary),
            typeof(string),
            typeof(PageSection),
            new PropertyMetadata(TeleText.Empty));

    public static readonly DependencyProperty DescriptionProperty =
        DependencyProperty.Register(
            nameof(Description),
            typeof(string),
            typeof(PageSection),
            new PropertyMetadata(TeleText.Empty));

    /// <summary>
    /// WrapInCard defaults to true, while the string properties start at TeleText.Empty and
    /// SectionBrush starts at null.
    /// </summary>
    public static readonly DependencyProperty WrapInCardProperty =
        DependencyProperty.Register(
            nameof(WrapInCard),
            typeof(bool),
            typeof(PageSection),
            new PropertyMetadata(true));
}
