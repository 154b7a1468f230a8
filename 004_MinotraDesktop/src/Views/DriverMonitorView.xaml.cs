/*
 * Hosts the driver monitor screen: it builds a DriverMonitorViewModel that the pop-out tiles,
 * overlay and call pulses read, while the view itself binds to a separate DriverDashViewModel.
 * Strategy changes are watched so that each new call text pulses the call card once, in the colour
 * the view model gives. Buttons toggle an overlay window and voice calls, preview the voice, open
 * a remote dialog and pop tiles out into widget windows. BuildTile makes a fresh tile for each of
 * these requests.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Minotra.Desktop.Controls;
using Minotra.Desktop.Services;
using Minotra.Desktop.ViewModels;
using Minotra.Domain.Strategy;
using Media = System.Windows.Media;

namespace Minotra.Desktop.Views;

public partial class DriverMonitorView : UserControl
{
    private readonly AppServices _services;
    private readonly DriverMonitorViewModel _monitor;
    /// <summary>
    /// Last call text that triggered a pulse; the same text arriving again does not pulse a second
    /// time.
    /// </summary>
    private string _lastCall = string.Empty;
    /// <summary>
    /// Open overlay window, or null; it is cleared both when the toggle closes the window and when
    /// the window is closed some other way.
    /// </summary>
    private OverlayWindow? _overlay;
    /// <summary>The tyres tile's view model, made on first use over the main window's wear tracker.</summary>
    private TyresViewModel? _tyres;

    public DriverMonitorView(AppServices services)
    {
        InitializeComponent();
        _services = services;
        // Tiles, the overlay and call pulses read this model, not the DataContext set below.
        _monitor = new DriverMonitorViewModel(services.Hub, services.Strategy);
        DataContext = new DriverDashViewModel(services.Hub, services.Strategy, services.Extras);

        // The mute button is searched for only after Loaded, once the visual tree exists; its
        // glyph then reflects the saved voice setting.
        Loaded += (_, _) =>
        {
            if (FindButton(this, "Mute") is { } muteButton)
            {
                muteButton.Content = _services.Settings.VoiceCalls ? "🔊" : "🔇";
            }
        };
        services.Strategy.Changed += OnStrategyChanged;
        // The call card's pop-out button opens the call tile in a widget window.
        CallCard.PopOutRequested += (_, _) => PopOut(TileIds.Call);
    }

    private void ToggleDashMute(object sender, RoutedEventArgs e) => (DataContext as DriverDashViewModel)?.ToggleMute();

    /// <summary>
    /// Skips empty text, repeats and "PIT NOW". "PIT NOW" leaves _lastCall unchanged, so the
    /// sequence A, PIT NOW, A pulses only for the first A.
    /// </summary>
    private void OnStrategyChanged()
    {
        string text = _monitor.CallText.Value;
        if (!string.IsNullOrEmpty(text) && text != _lastCall && text != "PIT NOW")
        {
            _lastCall = text;
            // BeginInvoke queues the pulse on the view's dispatcher instead of running it inside
            // the Changed handler.
            Dispatcher.BeginInvoke(FireCallDisplay);
        }
    }

    private void FireCallDisplay()
    {
        // A null color, or one that does not convert ("Muted", the hidden table's empty text), falls
        // back to orange.
        if (_monitor.CallColor.Value is { } hex && ColorOf(hex) is Media.Color colorValue)
        {
            CallCard.Pulse(colorValue, 1000);
        }
        else
        {
            CallCard.Pulse(Media.Colors.Orange, 1000);
        }
    }

    /// <summary>
    /// ConvertFromString returns an object and throws FormatException on text it cannot parse;
    /// returning null here lets the caller's type pattern fall through to orange.
    /// </summary>
    private static object? ColorOf(string hex)
    {
        try { return Media.ColorConverter.ConvertFromString(hex); }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// Depth-first, pre-order search of the visual tree for the first Button whose Tag is a string
    /// equal to tag; returns null if there is none.
    /// </summary>
    private static Button? FindButton(DependencyObject root, string tag)
    {
        int count = Media.VisualTreeHelper.GetChildrenCount(root);
        for (int i = 0; i < count; i++)
        {
            var child = Media.VisualTreeHelper.GetChild(root, i);
            if (child is Button { Tag: string t } button && t == tag)
            {
                return button;
            }
            if (FindButton(child, tag) is { } inner)
            {
                return inner;
            }
        }
        return null;
    }

    private void ToggleOverlay(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button)
        {
            return;
        }

        // A second click closes the open overlay and puts back the open glyph.
        if (_overlay is not null)
        {
            _overlay.Close();
            _overlay = null;
            button.Content = "⧉";
            return;
        }

        // Placed 520 units left of the work area's right edge and 24 units below its top.
        _overlay = new OverlayWindow(_monitor)
        {
            Left = SystemParameters.WorkArea.Right - 520,
            Top = SystemParameters.WorkArea.Top + 24
        };
        // Closing the window by other means resets the field and the glyph the same way.
        _overlay.Closed += (_, _) =>
        {
            _overlay = null;
            button.Content = "⧉";
        };
        _overlay.Show();
        button.Content = "✕";
    }

    /// <summary>
    /// Flips the voice setting, mirrors it onto the speaker, saves it, then updates the glyph;
    /// ToggleDashMute, by contrast, acts on the dash view model.
    /// </summary>
    private void ToggleMute(object sender, RoutedEventArgs e)
    {
        _services.Settings.VoiceCalls = !_services.Settings.VoiceCalls;
        _services.Speaker.Enabled = _services.Settings.VoiceCalls;
        _services.Settings.Save();
        if (sender is Button button)
        {
            button.Content = _services.Settings.VoiceCalls ? "🔊" : "🔇";
        }
    }

    private void TestVoice(object sender, RoutedEventArgs e) => _services.Speaker.Preview("Box this lap.");

    /// <summary>
    /// The sender must be a Button whose Tag is a tile id string; either cast throws otherwise.
    /// </summary>
    private void PopOutTile(object sender, RoutedEventArgs e) => PopOut((string)((Button)sender).Tag);

    private void OpenRemote(object sender, RoutedEventArgs e)
    {
        var dialog = new RemoteDialog(_services)
        {
            Owner = Window.GetWindow(this)
        };
        // Shown modally over the owning window; the result is discarded.
        _ = dialog.ShowDialog();
    }

    /// <summary>
    /// Unknown ids fall back to the id itself; the Strategy id is titled Tyres.
    /// </summary>
    private static string TileTitle(string id) => id switch
    {
        TileIds.Session => "Session",
        TileIds.Race => "Race",
        TileIds.Strategy => "Tyres",
        TileIds.Stint => "Stint",
        TileIds.Gaps => "Gaps",
        TileIds.Call => "Calls",
        _ => id
    };

    /// <summary>
    /// Unknown ids throw ArgumentOutOfRangeException. Later tyre tiles reuse the tyres model; if
    /// the main window has no MainViewModel, a new empty tracker is used instead.
    /// </summary>
    private FrameworkElement BuildTile(string id) => id switch
    {
        TileIds.Session => new SessionTileView { DataContext = _monitor },
        TileIds.Race => new RaceTileView { DataContext = _monitor },
        TileIds.Strategy => new TyresTileView { DataContext = _tyres ??= new TyresViewModel(_services.Hub, _services.Strategy,
            (Application.Current.MainWindow?.DataContext as MainViewModel)?.TyreWear ?? new TyreWearTracker()) },
        TileIds.Stint => new StintTileView { DataContext = _monitor },
        TileIds.Gaps => new GapsTileView { DataContext = _monitor },
        TileIds.Call => new CallTileView { DataContext = _monitor },
        _ => throw new ArgumentOutOfRangeException(nameof(id))
    };

    private void PopOut(string id)
    {
        // The factory builds a new tile on each call; every tile but the tyres one binds to _monitor.
        var window = new WidgetWindow($"MINOTRA DRIVER — {id}", TileTitle(id), _services, () => BuildTile(id));
        window.Show();
    }
}
