/*
 * Turns the NavItem entries in Pages into a fixed top list plus one ListBox per remaining group,
 * and keeps the selection across all those lists in step with SelectedPage. Assigning Pages, or a
 * change in an observable Pages collection, runs Rebuild, which clears out the generated lists,
 * creates them again, then reapplies caption visibility and selection. Picking an item sets
 * SelectedPage. Its callback then runs SyncSelection, which selects the item only in the list that
 * holds it, while the _syncing flag stops that write-back from looping. IsCollapsed animates
 * Root's width between 200 and 60 and hides the group captions.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using Minotra.Desktop.ViewModels;

namespace Minotra.Desktop.Controls;

/// <summary>A vertical, edge-mounted navigation menu, grouped by NavItem.Group, that can
/// collapse from a 200px label list to a 60px icon rail.</summary>
public partial class SidebarNav : UserControl, IComponentConnector
{
    /// <summary>
    /// Entries that are not NavItem are dropped during Rebuild, and an INotifyCollectionChanged
    /// source is subscribed, so later adds and removes rebuild the menu.
    /// </summary>
    public static readonly DependencyProperty PagesProperty =
        DependencyProperty.Register(nameof(Pages), typeof(IEnumerable), typeof(SidebarNav),
            new PropertyMetadata(null, (d, e) => ((SidebarNav)d).OnPagesChanged(e.OldValue, e.NewValue)));

    public IEnumerable? Pages
    {
        get => (IEnumerable?)GetValue(PagesProperty);
        set => SetValue(PagesProperty, value);
    }

    public static readonly DependencyProperty SelectedPageProperty =
        DependencyProperty.Register(nameof(SelectedPage), typeof(object), typeof(SidebarNav),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                (d, _) => ((SidebarNav)d).SyncSelection()));

    public object? SelectedPage
    {
        get => GetValue(SelectedPageProperty);
        set => SetValue(SelectedPageProperty, value);
    }

    public static readonly DependencyProperty IsCollapsedProperty =
        DependencyProperty.Register(nameof(IsCollapsed), typeof(bool), typeof(SidebarNav),
            new PropertyMetadata(false, OnIsCollapsedChanged));

    public bool IsCollapsed
    {
        get => (bool)GetValue(IsCollapsedProperty);
        set => SetValue(IsCollapsedProperty, value);
    }

    /// <summary>
    /// _topList stays at index 0, and every other entry is a ListBox that Rebuild generates and
    /// this control owns.
    /// </summary>
    private readonly List<ListBox> _lists = new();
    private readonly List<TextBlock> _captions = new();
    private bool _syncing;      // prevents selection <-> SelectedPage feedback loops

    public SidebarNav()
    {
        InitializeComponent();
        _lists.Add(_topList);
    }

    // ---------------------------------------------------------------- Pages -> groups

    private void OnPagesChanged(object? oldValue, object? newValue)
    {
        if (oldValue is INotifyCollectionChanged oldCc) oldCc.CollectionChanged -= OnCollectionChanged;
        if (newValue is INotifyCollectionChanged newCc) newCc.CollectionChanged += OnCollectionChanged;
        Rebuild();
    }

    private void OnCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e) => Rebuild();

    private void Rebuild()
    {
        // Generated lists are unsubscribed before they are dropped, so discarded ListBoxes can no
        // longer set SelectedPage; _topList is kept, and only its ItemsSource is replaced below.
        foreach (var list in _lists.Where(l => !ReferenceEquals(l, _topList)))
            list.SelectionChanged -= OnItemSelectionChanged;
        _lists.RemoveAll(l => !ReferenceEquals(l, _topList));
        _captions.Clear();
        _host.Children.Clear();

        var items = (Pages as IEnumerable)?.OfType<NavItem>().ToList() ?? new List<NavItem>();

        _topList.ItemsSource = items.Where(i => i.Group == NavItem.TopGroup).ToList();

        // GroupBy keeps groups in the order their first item appears in Pages, so the sidebar
        // sections follow the source order.
        var grouped = items.Where(i => i.Group != NavItem.TopGroup).GroupBy(i => i.Group);
        foreach (var group in grouped)
        {
            if (group.Key.Length > 0)
            {
                // A group with an empty name gets a list but no caption; a caption's top margin is
                // 0 only when it is the host's first element, and 10 otherwise, to separate
                // sections.
                var caption = new TextBlock
                {
                    Text = group.Key,
                    FontSize = 11,
                    FontWeight = FontWeights.Bold,
                    Margin = new Thickness(16, _host.Children.Count == 0 ? 0 : 10, 12, 4)
                };
                caption.SetResourceReference(TextBlock.ForegroundProperty, "SidebarCaptionBrush");
                _captions.Add(caption);
                _host.Children.Add(caption);
            }
            var list = new ListBox
            {
                ItemsSource = group.ToList(),
                Style = (Style)Resources["SidebarListStyle"],
            };
            list.SelectionChanged += OnItemSelectionChanged;
            _lists.Add(list);
            _host.Children.Add(list);
        }

        ApplyCaptionVisibility();
        SyncSelection();
    }

    private void OnItemSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores changes raised by SyncSelection itself, and a deselection (null SelectedItem)
        // never clears SelectedPage.
        if (_syncing || sender is not ListBox list || list.SelectedItem is null) return;
        SelectedPage = list.SelectedItem;       // TwoWay -> writes back to the view-model
    }

    private void SyncSelection()
    {
        _syncing = true;
        try
        {
            foreach (var list in _lists)
            {
                // Contains uses the items' default equality, so a SelectedPage that is in no list
                // leaves every list deselected.
                var contained = list.ItemsSource is IEnumerable e && e.Cast<object>().Contains(SelectedPage);
                list.SelectedItem = contained ? SelectedPage : null;
            }
        }
        finally { _syncing = false; }
    }

    // ---------------------------------------------------------------- Collapse

    private static void OnIsCollapsedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var self = (SidebarNav)d;
        self.AnimateCollapse();
        self.ApplyCaptionVisibility();
    }

    private void ApplyCaptionVisibility()
    {
        foreach (var c in _captions)
            c.Visibility = IsCollapsed ? Visibility.Collapsed : Visibility.Visible;
    }

    private void OnToggleClick(object sender, RoutedEventArgs e) => IsCollapsed = !IsCollapsed;

    private void AnimateCollapse()
    {
        var target = IsCollapsed ? 60d : 200d;
        // Skips the animation when Root is already within half a pixel of the target, for example
        // Root already at 200 when expanding.
        if (Math.Abs(Root.Width - target) < 0.5) return;

        var anim = new DoubleAnimation(target, TimeSpan.FromMilliseconds(140))
        {
            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
        };
        Root.BeginAnimation(FrameworkElement.WidthProperty, anim);
    }
}
