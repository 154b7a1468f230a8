/*
 * A page header user control with a title, a subtitle and arbitrary actions content, plus a
 * read-only SpacedTitle that is recomputed whenever Title changes. Space upper-cases the text and
 * puts TeleText.NarrowGap between every character, and it also turns each space into that gap.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Minotra.Desktop.Controls;

public partial class PageHeader : UserControl
{
    public PageHeader()
    {
        InitializeComponent();
    }

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(PageHeader),
            new PropertyMetadata(TeleText.Empty, OnTitleChanged));

    public static readonly DependencyProperty SubtitleProperty =
        DependencyProperty.Register(nameof(Subtitle), typeof(string), typeof(PageHeader), new PropertyMetadata(TeleText.Empty));

    public static readonly DependencyProperty ActionsProperty =
        DependencyProperty.Register(nameof(Actions), typeof(object), typeof(PageHeader), new PropertyMetadata(null));

    /// <summary>
    /// Outside callers can only read SpacedTitle. OnTitleChanged writes it through this key.
    /// </summary>
    private static readonly DependencyPropertyKey SpacedTitlePropertyKey =
        DependencyProperty.RegisterReadOnly(nameof(SpacedTitle), typeof(string), typeof(PageHeader), new PropertyMetadata(TeleText.Empty));

    public static readonly DependencyProperty SpacedTitleProperty = SpacedTitlePropertyKey.DependencyProperty;

    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string Subtitle { get => (string)GetValue(SubtitleProperty); set => SetValue(SubtitleProperty, value); }
    public object? Actions { get => GetValue(ActionsProperty); set => SetValue(ActionsProperty, value); }
    public string SpacedTitle => (string)GetValue(SpacedTitleProperty);

    private static void OnTitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        d.SetValue(SpacedTitlePropertyKey, Space((string?)e.NewValue));
    }

    public static string Space(string? title)
    {
        var text = (title ?? TeleText.Empty).ToUpperInvariant();
        // For example, "Ab c" yields the parts A, B, gap and C, which are then joined with gaps.
        // The result is A gap B gap gap gap C, so words end up three gaps apart.
        return string.Join(TeleText.NarrowGap, text.Select(c => c == ' ' ? TeleText.NarrowGap : c.ToString()));
    }
}
