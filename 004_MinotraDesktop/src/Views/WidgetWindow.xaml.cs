using System;
using System.Windows;
using System.Windows.Controls;
using Minotra.Desktop.Services;

namespace Minotra.Desktop.Views;

/// <summary>A lone tile, popped out into its own window.</summary>
public partial class WidgetWindow : Window
{
    private readonly string _windowId;
    private readonly AppServices _services;

    public WidgetWindow(string windowId, string title, AppServices services,
        Func<FrameworkElement> contentFactory)
    {
        InitializeComponent();
        _windowId = windowId;
        _services = services;
        Title = $"{Strings.Prefix} — {title}";

        // Saved geometry is keyed by window id. With no entry, WPF places the window itself.
        if (_services.Settings.PopoutGeometry.TryGetValue(windowId, out var geo))
        {
            Left = geo.Left;
            Top = geo.Top;
            Width = geo.Width;
            Height = geo.Height;
        }

        var content = contentFactory();
        Host.Content = content;
        Closed += (_, _) =>
        {
            // The content shares the page's view model, which stays with the page. Geometry is
            // saved only on a close in the Normal state. Otherwise the last saved entry stays.
            if (WindowState == WindowState.Normal)
            {
                _services.Settings.PopoutGeometry[_windowId] =
                    new PopoutGeometry(Left, Top, Width, Height);
                _services.Settings.Save();
            }
        };
    }
}
