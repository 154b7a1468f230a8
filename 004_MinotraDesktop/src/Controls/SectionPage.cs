/*
 * Builds a two-column settings-style page in code. The left column holds a header, one clickable
 * card per section and an optional footer. The right card shows the selected section's title,
 * description and content. Sections arrive through the Sections collection, which XAML children
 * fill as the content property. AddNav renders each new section into a nav card plus a collapsed
 * content view, and records them in a dictionary keyed by the section. Select flips visibility
 * across that dictionary so one highlight and one content view show, copies text into the detail
 * header and raises SectionSelected.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using WpfBrushes = System.Windows.Media.Brushes;
using WpfColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;

namespace Minotra.Desktop.Controls;

/// <summary>
/// Settings-style page: a selectable section list on the left, the selected
/// section's tool content on the right.
/// </summary>
[System.Windows.Markup.ContentPropertyAttribute("Sections")]
public class SectionPage : UserControl
{
    /// <summary>
    /// Changing Title or Subtitle rewrites both header texts. With the default empty values no
    /// callback runs, so the header stays blank until one of them is set.
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(SectionPage),
            new PropertyMetadata(string.Empty, (d, _) => ((SectionPage)d).RenderHeaderText()));

    public static readonly DependencyProperty SubtitleProperty =
        DependencyProperty.Register(nameof(Subtitle), typeof(string), typeof(SectionPage),
            new PropertyMetadata(string.Empty, (d, _) => ((SectionPage)d).RenderHeaderText()));

    /// <summary>
    /// The new value goes straight into LeftFooterHost, which sits below the nav cards inside the
    /// scrolling left column.
    /// </summary>
    public static readonly DependencyProperty LeftFooterProperty =
        DependencyProperty.Register(nameof(LeftFooter), typeof(object), typeof(SectionPage),
            new PropertyMetadata(null, (d, e) => ((SectionPage)d).LeftFooterHost.Content = e.NewValue));

    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string Subtitle { get => (string)GetValue(SubtitleProperty); set => SetValue(SubtitleProperty, value); }
    /// <summary>Optional content docked at the bottom of the section list.</summary>
    public object? LeftFooter { get => GetValue(LeftFooterProperty); set => SetValue(LeftFooterProperty, value); }

    /// <summary>
    /// Only additions are rendered, by the CollectionChanged handler set up in the constructor.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<PageSection> _sections = new();
    public System.Collections.ObjectModel.ObservableCollection<PageSection> Sections => _sections;

    /// <summary>
    /// Assigned only inside Select, and only for a section that already has rendered visuals.
    /// </summary>
    private PageSection? _selected;
    public PageSection? SelectedSection => _selected;

    /// <summary>Raised when a section becomes active.</summary>
    public event EventHandler<PageSection>? SectionSelected;

    private readonly TextBlock _headerTitle = new() { FontSize = 12, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 4, 0, 8) };
    private readonly TextBlock _headerSubtitle = new() { FontSize = 12, Margin = new Thickness(0, 0, 0, 12), TextWrapping = TextWrapping.Wrap };
    private readonly StackPanel _navHost = new();
    private readonly ContentControl LeftFooterHost = new() { Margin = new Thickness(0, 6, 0, 0) };

    private readonly TextBlock _detailTitle = new() { FontSize = 18, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
    private readonly TextBlock _detailDescription = new() { FontSize = 14, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(24, 0, 24, 12) };
    /// <summary>
    /// This is a single-cell Grid, so every section's content view overlaps here. Select leaves one
    /// visible, and the collapsed ones take no layout space.
    /// </summary>
    private readonly Grid _contentHost = new() { Margin = new Thickness(24, 0, 24, 24) };

    /// <summary>Rendered sections: nav card + selection indicator + content view</summary>
    private readonly Dictionary<PageSection, (Border isNavBorder, Border indicatorBar, FrameworkElement content)> _sectionVisuals = new();

    public SectionPage()
    {
        // Resource references keep these brushes tied to the theme keys, so replacing the theme
        // resources recolours the page without rebuilding it.
        _headerTitle.SetResourceReference(TextBlock.ForegroundProperty, ThemeKeys.HeaderBrush);
        _headerSubtitle.SetResourceReference(TextBlock.ForegroundProperty, ThemeKeys.HeaderBrush);
        _detailDescription.SetResourceReference(TextBlock.ForegroundProperty, ThemeKeys.HeaderBrush);

        var root = new Grid();
        root.SetResourceReference(Panel.BackgroundProperty, ThemeKeys.ContentBackground);
        // The left column starts at 370 px and is clamped to 320–440 px. The star column takes the
        // remaining width.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(370), MinWidth = 320, MaxWidth = 440 });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Left column — section list
        var leftStack = new StackPanel
        {
            Children =
            {
                _headerTitle,
                _headerSubtitle,
                _navHost,
                LeftFooterHost,
            }
        };
        var navScroll = new ScrollViewer
        {
            Content = leftStack,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Padding = new Thickness(24, 16, 12, 20)
        };
        root.Children.Add(navScroll);

        // Right column — selected section's tool
        var accentStrip = new Border { Width = 4 };
        accentStrip.SetResourceReference(Border.BackgroundProperty, ThemeKeys.AccentBrush);
        DockPanel.SetDock(accentStrip, Dock.Left);
        _detailTitle.SetResourceReference(TextBlock.ForegroundProperty, ThemeKeys.AccentBrush);
        var titleRow = new DockPanel();
        titleRow.Children.Add(accentStrip);
        titleRow.Children.Add(_detailTitle);

        var separator = new Border { Height = 1, Margin = new Thickness(0, 12, 0, 16) };
        separator.SetResourceReference(Border.BackgroundProperty, ThemeKeys.BorderBrush);

        var detailHeader = new StackPanel
        {
            Margin = new Thickness(24, 20, 24, 0),
            Children =
            {
                titleRow,
                separator,
            }
        };

        var detail = new StackPanel
        {
            Children =
            {
                detailHeader,
                _detailDescription,
                _contentHost,
            }
        };
        // Horizontal scrolling is disabled so wrapping text in the detail is measured against the
        // card width instead of growing sideways.
        var cardBorder = new Border
        {
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 16, 24, 20),
            Child = new ScrollViewer
            {
                Content = detail,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
            }
        };
        cardBorder.SetResourceReference(Border.BackgroundProperty, ThemeKeys.CardBackground);
        cardBorder.SetResourceReference(Border.BorderBrushProperty, ThemeKeys.BorderBrush);
        cardBorder.SetResourceReference(Border.CornerRadiusProperty, ThemeKeys.MediumCornerRadius);
        Grid.SetColumn(cardBorder, 1);
        root.Children.Add(cardBorder);

        Content = root;

        // AddNav runs before Select because Select ignores sections that have no visuals yet. The
        // first section added to an empty page becomes selected, and later additions leave the
        // selection unchanged.
        _sections.CollectionChanged += (_, e) =>
        {
            if (e.NewItems is not null)
                foreach (PageSection section in e.NewItems) AddNav(section);
            if (_selected is null && _sections.Count > 0) Select(_sections[0]);
        };
        // Re-selecting on load reapplies visibility, refreshes the detail header from the
        // section's current Title and Description, and raises SectionSelected again.
        Loaded += (_, _) =>
        {
            if (_selected is not null) Select(_selected);
        };
    }

    private void RenderHeaderText()
    {
        _headerTitle.Text = PageHeader.Space(Title);
        _headerSubtitle.Text = Subtitle;
        // Collapsing a null or empty subtitle also removes its 12 px bottom margin, so no gap is
        // left under the title.
        _headerSubtitle.Visibility = string.IsNullOrEmpty(Subtitle) ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Builds the nav card and the content view for one section. Nav text and accent colours are
    /// bound to the section, so they follow its later property changes. The card, its highlight
    /// overlay and the content element are stored in _sectionVisuals for Select to toggle.
    /// </summary>
    private void AddNav(PageSection section)
    {
        // Full-row button: accent strip on the left
        var accentStrip = new Border { Width = 3 };
        accentStrip.SetBinding(Border.BackgroundProperty, new Binding(nameof(PageSection.SectionBrush)) { Source = section });
        DockPanel.SetDock(accentStrip, Dock.Left);

        var arrow = new TextBlock { Text = "▸", FontSize = 14, Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        arrow.SetResourceReference(TextBlock.ForegroundProperty, ThemeKeys.HeaderBrush);
        DockPanel.SetDock(arrow, Dock.Right);

        var titleText = new TextBlock { FontSize = 14, FontWeight = FontWeights.Bold, VerticalAlignment = VerticalAlignment.Center };
        titleText.SetBinding(TextBlock.TextProperty, new Binding(nameof(PageSection.Title)) { Source = section });
        titleText.SetBinding(TextBlock.ForegroundProperty, new Binding(nameof(PageSection.SectionBrush)) { Source = section });

        // The arrow is added first and docked right, and DockPanel fills its last child. The title
        // therefore takes whatever width the arrow leaves.
        var titleSearch = new DockPanel();
        titleSearch.Children.Add(arrow);
        titleSearch.Children.Add(titleText);

        var subtitleText = new TextBlock { FontSize = 13, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 0) };
        subtitleText.SetResourceReference(TextBlock.ForegroundProperty, ThemeKeys.HeaderBrush);
        // The summary accent is shown in the section's brush, followed directly by the description
        // in the header brush, inside one wrapping TextBlock.
        var subRun = new System.Windows.Documents.Run();
        // OneWay makes the Run only read from the section and never write back to it.
        subRun.SetBinding(System.Windows.Documents.Run.TextProperty, new Binding(nameof(PageSection.SummaryAccent)) { Source = section, Mode = BindingMode.OneWay });
        subRun.SetBinding(System.Windows.Documents.Run.ForegroundProperty, new Binding(nameof(PageSection.SectionBrush)) { Source = section });
        var descRun = new System.Windows.Documents.Run();
        descRun.SetBinding(System.Windows.Documents.Run.TextProperty, new Binding(nameof(PageSection.Description)) { Source = section, Mode = BindingMode.OneWay });
        subtitleText.Inlines.Add(subRun);
        subtitleText.Inlines.Add(descRun);

        var contentStack = new StackPanel
        {
            Margin = new Thickness(14, 10, 14, 10),
            Children = { titleSearch, subtitleText }
        };

        var innerDock = new DockPanel();
        innerDock.Children.Add(accentStrip);
        innerDock.Children.Add(contentStack);

        // The highlight overlay shares the grid cell with the card contents and draws on top of
        // them. Hit testing is off so clicks fall through to the nav border. Alpha 13 of 255 gives
        // about a 5% white tint.
        var active = new Border
        {
            BorderThickness = new Thickness(2),
            IsHitTestVisible = false,
            Visibility = Visibility.Collapsed,
            Background = new SolidColorBrush(WpfColor.FromArgb(13, 255, 255, 255))
        };
        active.SetBinding(Border.BorderBrushProperty, new Binding(nameof(PageSection.SectionBrush)) { Source = section });
        active.SetResourceReference(Border.CornerRadiusProperty, ThemeKeys.SmallCornerRadius);
        var innerGrid = new Grid();
        innerGrid.Children.Add(innerDock);
        innerGrid.Children.Add(active);

        var isNavBorder = new Border
        {
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 0, 10),
            Cursor = Cursors.Hand,
            Child = innerGrid
        };
        isNavBorder.SetResourceReference(Border.BackgroundProperty, ThemeKeys.CardBackground);
        isNavBorder.SetResourceReference(Border.BorderBrushProperty, ThemeKeys.BorderBrush);
        isNavBorder.SetResourceReference(Border.CornerRadiusProperty, ThemeKeys.MediumCornerRadius);

        // Click to select
        isNavBorder.MouseLeftButtonUp += (_, _) => Select(section);

        // AutomationProperties.Name drives the UI Automation tree node name.
        isNavBorder.SetBinding(System.Windows.Automation.AutomationProperties.NameProperty,
            new Binding(nameof(PageSection.Title)) { Source = section });

        // Cards stack in the order sections were added, which matches the collection order for
        // appended items.
        _navHost.Children.Add(isNavBorder);

        // Content view
        FrameworkElement content = section;
        // When WrapInCard is false, the section element itself is placed in the content host. When
        // it is true, the section becomes the child of a themed card border, and that border is
        // hosted instead.
        if (section.WrapInCard)
        {
            var card = new Border
            {
                Padding = new Thickness(16, 14, 16, 14),
                BorderThickness = new Thickness(1)
            };
            card.SetResourceReference(Border.BackgroundProperty, ThemeKeys.CardBackground);
            card.SetResourceReference(Border.BorderBrushProperty, ThemeKeys.BorderBrush);
            card.SetResourceReference(Border.CornerRadiusProperty, ThemeKeys.MediumCornerRadius);
            card.Child = section;
            content = card;
        }
        // Every content view starts collapsed, and only Select makes one visible.
        content.Visibility = Visibility.Collapsed;
        _contentHost.Children.Add(content);
        // The tuple slots are the nav card, the highlight overlay and the hosted element, which is
        // either the card wrapper or the section.
        _sectionVisuals[section] = (isNavBorder, active, content);
    }

    /// <summary>Makes one section visible and raises <see cref="SectionSelected"/>.</summary>
    public void Select(PageSection section)
    {
        // A section that AddNav never rendered is ignored. The selection is unchanged and no event
        // is raised.
        if (!_sectionVisuals.ContainsKey(section)) return;
        _selected = section;
        // Every rendered section is visited, so exactly one overlay and one content view end up
        // visible. For example, with three sections, selecting the second collapses the first and
        // third.
        foreach (var (s, vs) in _sectionVisuals)
        {
            var (navBorder, indicator, content) = vs;
            var isSel = s == section;
            indicator.Visibility = isSel ? Visibility.Visible : Visibility.Collapsed;
            content.Visibility = isSel ? Visibility.Visible : Visibility.Collapsed;
        }

        // Title and description are copied here, not bound. Later edits to the section show in the
        // detail header only after Select runs again.
        _detailTitle.Text = section.Title;
        _detailDescription.Text = section.Description;
        _detailDescription.Visibility = string.IsNullOrEmpty(section.Description)
            ? Visibility.Collapsed : Visibility.Visible;

        // This event is raised on every successful call, including when the same section is
        // selected again and on Loaded.
        SectionSelected?.Invoke(this, section);
    }
}
