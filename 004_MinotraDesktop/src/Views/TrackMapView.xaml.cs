/*
 * Draws live car positions from the view model's state on three canvases: a scaled track outline,
 * a circular dial and a straight bar. Each canvas maps a lap fraction to a point. Redraw runs when
 * the view model raises it or a canvas resizes. It updates per-car motion records, rebuilds any
 * surface whose layout key changed, syncs one disc per car on each surface and refreshes the
 * legend. Between updates, a per-frame handler runs only while the view is loaded and visible; it
 * eases each shown fraction toward an extrapolated target and re-places the discs. On the bar,
 * nearby running cars are lifted into up to three rows.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Minotra.Desktop.Services;
using Minotra.Desktop.ViewModels;

namespace Minotra.Desktop.Views;

/// <summary>The track map, drawn from the live extras snapshot in three
/// forms: the track outline, a lap dial and a straight lap bar. Car
/// positions are smoothed between updates by interpolation/extrapolation,
/// cars close together on the bar are stacked, the ghost car is shown while
/// a ghost fraction is known, and a legend lists the classes and flags.
/// All state comes from <see cref="TrackMapViewModel"/>.</summary>
public partial class TrackMapView : UserControl
{
    /// <summary>
    /// Margin kept clear at the canvas edges by the dial radius and the bar ends, in
    /// device-independent pixels.
    /// </summary>
    private const double EdgePad = 11d;
    /// <summary>
    /// Key under which the ghost's motion record sits in _motion next to the car keys from CarKey.
    /// </summary>
    private const string GhostKey = "\u0001ghost";

    private readonly CarLayer _trackLayer;
    private readonly CarLayer _dialLayer;
    private readonly CarLayer _barLayer;
    /// <summary>
    /// Motion records keyed by CarKey plus GhostKey. All three layers share them, so a car shows
    /// the same smoothed fraction on every surface.
    /// </summary>
    private readonly Dictionary<string, CarMotion> _motion = new();
    /// <summary>
    /// Monotonic time source, in seconds, for the report timestamps in Track and the frame deltas
    /// in OnRendering.
    /// </summary>
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private double _lastFrame;
    private bool _animating;
    /// <summary>
    /// Signature of the class list the legend was last built from; BuildLegend rebuilds only when
    /// it changes.
    /// </summary>
    private string _legendKey = "";

    public TrackMapView()
    {
        InitializeComponent();
        _trackLayer = new CarLayer(TrackCanvas);
        _dialLayer = new CarLayer(DialCanvas);
        // Only the bar layer is Horizontal, and PlaceDiscs stacks close-together cars only on a
        // horizontal layer.
        _barLayer = new CarLayer(BarCanvas) { Horizontal = true };
        DataContextChanged += OnDataContextChanged;
        TrackCanvas.SizeChanged += OnSizeChanged;
        DialCanvas.SizeChanged += OnDialSizeChanged;
        BarCanvas.SizeChanged += OnBarSizeChanged;
        IsVisibleChanged += OnIsVisibleChanged;
        // The render handler is detached on unload and reattached on load if visible, so a hidden
        // or removed view does no per-frame work.
        Unloaded += (_, _) => SetAnimating(false);
        Loaded += (_, _) => SetAnimating(IsVisible);
    }

    /// <summary>
    /// Static, so it is shared by every instance. It holds one frozen brush per distinct hex
    /// string, including the Gray fallback for strings that fail to parse, and grows with each new
    /// string.
    /// </summary>
    private static readonly Dictionary<string, Brush> _freezeCache = new();

    private void OnDataContextChanged(object s, DependencyPropertyChangedEventArgs e)
    {
        // Unsubscribing stops a replaced view model from still driving this view's redraws.
        if (e.OldValue is TrackMapViewModel old) old.Redraw -= Redraw;
        if (e.NewValue is TrackMapViewModel vm)
        {
            vm.Redraw += Redraw;
            // Draws at once so the new state shows without waiting for the next Redraw event.
            Redraw();
        }
    }

    private void OnSizeChanged(object s, SizeChangedEventArgs e) => Redraw();
    private void OnDialSizeChanged(object s, SizeChangedEventArgs e) => Redraw();
    private void OnBarSizeChanged(object s, SizeChangedEventArgs e) => Redraw();
    private void OnIsVisibleChanged(object s, DependencyPropertyChangedEventArgs e) => SetAnimating(IsVisible);

    /// <summary>
    /// The early return stops a second subscription to Rendering when visibility and load events
    /// both report true.
    /// </summary>
    private void SetAnimating(bool on)
    {
        if (on == _animating) return;
        _animating = on;
        if (on)
        {
            // Resetting the frame time keeps the first frame's delta small after a pause;
            // OnRendering also clamps it.
            _lastFrame = _clock.Elapsed.TotalSeconds;
            CompositionTarget.Rendering += OnRendering;
            return;
        }
        CompositionTarget.Rendering -= OnRendering;
    }

    /// <summary>
    /// Looks the key up in the resource tree. If it is missing or not a Brush, uses the cached
    /// brush for the fallback hex.
    /// </summary>
    private Brush ThemeBrush(string key, string fallbackHex) =>
        TryFindResource(key) as Brush ?? FromHex(fallbackHex);

    private static Brush FromHex(string hex)
    {
        if (_freezeCache.TryGetValue(hex, out var brush)) return brush;
        try
        {
            brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
            brush.Freeze();
        }
        catch
        {
            brush = Brushes.Gray;
        }
        return _freezeCache[hex] = brush;
    }

    /// <summary>
    /// Returns the ring brush for a known flag name. Any other value, including an empty string,
    /// gives null, which StyleDisc treats as no flag.
    /// </summary>
    private static Brush? FlagBrush(string flag) => flag switch
    {
        "yellow" => FromHex("#FFD400"),
        "blue" => FromHex("#2F80ED"),
        "red" => FromHex("#E5484D"),
        "white" => Brushes.White,
        _ => null,
    };

    /// <summary>
    /// Prefers the car Id. With an empty Id it falls back to label and name, so a car with label
    /// "7" and name "Ann" keys as "7|Ann".
    /// </summary>
    private static string CarKey(MapCar car) =>
        car.Id.Length > 0 ? car.Id : car.Label + "|" + car.Name;

    /// <summary>
    /// Order matters here. Track runs first so every key has a motion record. The Build methods run
    /// before SyncDiscs, which relies on each layer's Project being set or null. PlaceDiscs runs
    /// last with dt 0, so stack offsets are not eased during a redraw.
    /// </summary>
    private void Redraw()
    {
        if (DataContext is not TrackMapViewModel vm) return;
        LiveExtrasState state = vm.State;
        double now = _clock.Elapsed.TotalSeconds;
        var seen = new HashSet<string>();
        foreach (MapCar car in state.Cars)
        {
            string key = CarKey(car);
            seen.Add(key);
            Track(key, car.Fraction, now);
        }
        if (state.GhostFraction is double ghost)
        {
            seen.Add(GhostKey);
            Track(GhostKey, ghost, now);
        }
        // Drops the motion of cars, and of the ghost, that are missing from this snapshot, so a
        // car that returns starts fresh with rate 0.
        foreach (string gone in _motion.Keys.Where(k => !seen.Contains(k)).ToList())
            _motion.Remove(gone);
        BuildTrack(state);
        BuildDial(state);
        BuildBar(state);
        foreach (CarLayer layer in new[] { _trackLayer, _dialLayer, _barLayer })
            SyncDiscs(layer, state);
        BuildLegend(state);
        PlaceDiscs();
    }

    /// <summary>Records a reported lap fraction and updates the smoothed rate
    /// (laps per second) used to extrapolate between updates.</summary>
    private void Track(string key, double fraction, double now)
    {
        // A first report shows the car where it was reported, with no rate until a second report
        // arrives.
        if (!_motion.TryGetValue(key, out var m))
        {
            _motion[key] = new CarMotion { Shown = fraction, Reported = fraction, At = now };
            return;
        }
        double dt = now - m.At;
        // Reports closer than 0.05 s apart only move the reference point and do not change the
        // rate.
        if (dt > 0.05)
        {
            // Wrap handles crossing the line. With Reported 0.98, a new 0.02 and dt 0.5 the change
            // is Wrap(-0.96) = 0.04, so the rate is 0.08 laps per second rather than a large
            // negative value.
            double rate = Wrap(fraction - m.Reported) / dt;
            // A rate above 0.2 laps per second in either direction is treated as a jump and zeroes
            // the rate. Otherwise the first rate is taken as is, and later rates are blended three
            // parts old to one part new.
            m.Rate = Math.Abs(rate) > 0.2 ? 0 : m.Rate == 0 ? rate : m.Rate * 0.75 + rate * 0.25;
        }
        // Snaps the shown position to the report when it is more than 5% of a lap off by the
        // shortest way round, for example after a pit exit or a reset.
        if (Math.Abs(Wrap(fraction - m.Shown)) > 0.05)
            m.Shown = fraction;
        m.Reported = fraction;
        m.At = now;
    }

    /// <summary>Signed shortest difference between two lap fractions.</summary>
    private static double Wrap(double delta) => delta - Math.Round(delta);

    /// <summary>Folds a lap fraction into [0, 1).</summary>
    private static double Unit(double fraction) => (fraction % 1 + 1) % 1;

    private void OnRendering(object? sender, EventArgs e)
    {
        double now = _clock.Elapsed.TotalSeconds;
        // The delta is clamped to 0–0.1 s, so a stalled frame cannot jump cars forward by more
        // than a tenth of a second of easing.
        double dt = Math.Clamp(now - _lastFrame, 0, 0.1);
        _lastFrame = now;
        if (_motion.Count == 0 || dt <= 0) return;
        // Exponential easing factor. At 60 frames per second, dt ≈ 0.0167, so pull ≈ 0.041: each
        // frame closes about 4% of the gap to the target.
        double pull = 1 - Math.Exp(-dt * 2.5);
        foreach (CarMotion m in _motion.Values)
        {
            // Extrapolation runs at most 0.6 s past the last report. With Rate 0.01 and a report
            // 0.3 s old, the target is Reported + 0.003.
            double target = m.Reported + m.Rate * Math.Min(now - m.At, 0.6);
            // The car keeps moving at its own rate between reports, but stops drifting once the
            // report is 0.6 s old. After that only the pull toward the capped target remains.
            double drift = now - m.At < 0.6 ? m.Rate * dt : 0;
            // Wrap makes the pull take the short way across the line, and Unit folds the result
            // back into [0, 1).
            m.Shown = Unit(m.Shown + drift + Wrap(target - m.Shown) * pull);
        }
        PlaceDiscs(dt);
    }

    private void PlaceDiscs(double dt = 0)
    {
        // With dt 0, as when called from Redraw, ease is 0, so offsets hold still. At 60 frames
        // per second, ease ≈ 0.095.
        double ease = 1 - Math.Exp(-dt * 6);
        foreach (CarLayer layer in new[] { _trackLayer, _dialLayer, _barLayer })
        {
            var project = layer.Project;
            if (project is null) continue;
            if (layer.Horizontal)
            {
                // Cars in the pit are never stacked. Their lift eases back to zero, and they are
                // placed before the running cars, so they take no slot in the stacking below.
                foreach (var (key, disc) in layer.Discs.Where(p => p.Value.InPit))
                {
                    disc.StackLevel = 0;
                    disc.Offset -= disc.Offset * ease;
                    Point at = project(Shown(key));
                    Place(disc.Root, new Point(at.X, at.Y - disc.Offset), 15);
                }
                var running = layer.Discs
                    .Where(p => !p.Value.InPit)
                    .Select(p =>
                    {
                        double rate = _motion.TryGetValue(p.Key, out var m) ? m.Rate : 0;
                        // Running cars are ordered mostly by their rate. A car already lifted gets
                        // a small extra per level, and ties fall to the ordinal key. This keeps
                        // the order stable from frame to frame, so stacks do not swap.
                        double order = rate + (Math.Abs(rate) * 0.03 + 0.0003) * p.Value.StackLevel;
                        return (Key: p.Key, Disc: p.Value, At: project(Shown(p.Key)), Order: order);
                    })
                    .OrderBy(x => x.Order)
                    .ThenBy(x => x.Key, StringComparer.Ordinal)
                    .ToList();
                // X positions already placed in each row, filled greedily in the order above.
                var taken = new List<(double X, int Level)>();
                foreach (var (_, disc, at, _) in running)
                {
                    int level = 0;
                    // Climbs to the first row that has no car within 16 px, up to row 2. A row
                    // below the disc's current row needs a 26 px gap, so a lifted car drops only
                    // once clearly clear. Example: a car at x=120 in row 1 stays up while a row-0
                    // car sits at x=100, even though they are 20 px apart.
                    while (level < 2 && taken.Any(t =>
                        t.Level == level && Math.Abs(t.X - at.X) < (level < disc.StackLevel ? 26 : 16)))
                        level++;
                    disc.StackLevel = level;
                    taken.Add((at.X, level));
                    // Eases the lift toward 18 px per row, so row 2 settles 36 px above the bar
                    // line.
                    disc.Offset += (level * 18 - disc.Offset) * ease;
                    Place(disc.Root, new Point(at.X, at.Y - disc.Offset), 15);
                }
            }
            else
            {
                // The track and the dial never stack; every disc sits directly on the projected
                // point.
                foreach (var (key, disc) in layer.Discs)
                    Place(disc.Root, project(Shown(key)), 15);
            }
            // The ghost is drawn only while its motion record exists, which Redraw keeps in step
            // with GhostFraction.
            if (layer.Ghost is not null && _motion.ContainsKey(GhostKey))
                Place(layer.Ghost, project(Shown(GhostKey)), 14);
        }
    }

    /// <summary>
    /// Unknown keys read as fraction 0, the start line.
    /// </summary>
    private double Shown(string key) =>
        _motion.TryGetValue(key, out var m) ? m.Shown : 0;

    /// <summary>
    /// Converts a center point to the top-left canvas position for an element 2 × radius wide; 15
    /// matches the 30 px disc and 14 matches the 28 px ghost ring.
    /// </summary>
    private static void Place(UIElement element, Point center, double radius)
    {
        Canvas.SetLeft(element, center.X - radius);
        Canvas.SetTop(element, center.Y - radius);
    }

    private void BuildTrack(LiveExtrasState state)
    {
        CarLayer layer = _trackLayer;
        Canvas host = layer.Host;
        double w = host.ActualWidth, h = host.ActualHeight;
        // Fewer than ten outline points counts as unusable even when the state marks the outline
        // usable.
        bool usable = state.OutlineUsable && state.Outline.Count >= 10;
        // The layout key covers only the size, the point count and the track. An outline that
        // changes without changing its count is not redrawn. The fallback key includes the
        // coverage percent, so the progress note refreshes as coverage grows.
        string key = usable
            ? $"{w}x{h}|{state.Outline.Count}|{state.Track}"
            : $"{w}x{h} off {state.Cars.Count == 0}|{state.OutlineCoverage:P0}";
        if (key == layer.LayoutKey) return;
        layer.LayoutKey = key;
        // Reset clears the static drawing but keeps the overlay canvas with its discs. Project is
        // cleared so that SyncDiscs empties the overlay if no projection is rebuilt.
        layer.Reset();
        layer.Project = null;
        // Below 50 px in either dimension nothing is drawn, and SyncDiscs clears the discs.
        if (w < 50 || h < 50) return;
        if (!usable)
        {
            var note = new TextBlock
            {
                Text = state.Cars.Count != 0
                    ? $"Building the track outline from live positions ({state.OutlineCoverage:P0} of a lap so far)."
                    : "Waiting for cars on track.",
                Foreground = ThemeBrush("Brush.Text.Muted", "#555B66"),
                FontSize = 14,
                TextAlignment = TextAlignment.Center,
                TextWrapping = TextWrapping.Wrap,
                Width = w - 40,
            };
            Canvas.SetLeft(note, 20);
            Canvas.SetTop(note, h / 2 - 20);
            layer.Attach(note);
            return;
        }
        double minX = state.Outline.Min(p => p.Item1);
        double maxX = state.Outline.Max(p => p.Item1);
        double minY = state.Outline.Min(p => p.Item2);
        double maxY = state.Outline.Max(p => p.Item2);
        // Fits the outline's bounding box into the canvas less 38 px, keeping the aspect ratio.
        // Max(1, …) stops a flat or single-point span from dividing by zero.
        double scale = Math.Min((w - 38) / Math.Max(1, maxX - minX), (h - 38) / Math.Max(1, maxY - minY));
        double offX = (w - (maxX - minX) * scale) / 2;
        double offY = (h - (maxY - minY) * scale) / 2;
        Point[] path = state.Outline
            .Select(p => new Point(offX + (p.Item1 - minX) * scale, h - (offY + (p.Item2 - minY) * scale)))
            .ToArray();
        // A wide road stroke with a thin edge stroke on top. Attach keeps both under the overlay
        // canvas.
        layer.Attach(new Polygon
        {
            Stroke = ThemeBrush("Brush.Track.Road", "#3A3F47"),
            StrokeThickness = 12,
            StrokeLineJoin = PenLineJoin.Round,
            Points = new PointCollection(path),
        });
        layer.Attach(new Polygon
        {
            Stroke = ThemeBrush("Brush.Track.Edge", "#6B7280"),
            StrokeThickness = 1,
            Points = new PointCollection(path),
        });
        // Treats the outline points as equal steps of lap fraction and interpolates between
        // neighbours, wrapping from the last point to the first. With 100 points, fraction 0.125
        // gives pos 12.5, halfway between points 12 and 13.
        layer.Project = fraction =>
        {
            double pos = Unit(fraction) * path.Length;
            int i = Math.Clamp((int)pos, 0, path.Length - 1);
            Point a = path[i];
            Point b = path[(i + 1) % path.Length];
            double t = pos - i;
            return new Point(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
        };
        AddStartMarker(layer, layer.Project(0));
    }

    private void BuildDial(LiveExtrasState state)
    {
        CarLayer layer = _dialLayer;
        double w = layer.Host.ActualWidth, h = layer.Host.ActualHeight;
        string key = $"{w}x{h}";
        if (key == layer.LayoutKey) return;
        layer.LayoutKey = key;
        layer.Reset();
        layer.Project = null;
        if (w < 50 || h < 50) return;
        // Leaves room for the edge pad plus 10 px, so discs on the ring stay inside the canvas.
        double r = Math.Min(w, h) / 2 - EdgePad - 10;
        double cx = w / 2, cy = h / 2;
        var ring = new Ellipse
        {
            Width = 2 * r,
            Height = 2 * r,
            Stroke = ThemeBrush("Brush.Track.Road", "#3A3F47"),
            StrokeThickness = 12,
        };
        Canvas.SetLeft(ring, cx - r);
        Canvas.SetTop(ring, cy - r);
        layer.Attach(ring);
        foreach (double q in new[] { 0.25, 0.5, 0.75 })
        {
            var label = new TextBlock
            {
                Text = $"{q * 100:0}%",
                FontSize = 10,
                Foreground = ThemeBrush("Brush.Text.Muted", "#555B66"),
            };
            // Quarter labels sit 30 px inside the ring on the same sine and cosine mapping as
            // Project.
            Canvas.SetLeft(label, cx + (r - 30) * Math.Sin(2 * Math.PI * q) - 10);
            Canvas.SetTop(label, cy - (r - 30) * Math.Cos(2 * Math.PI * q) - 7);
            layer.Attach(label);
        }
        // Fraction 0 is at the top and positions run clockwise: 0.25 is at the right and 0.5 at
        // the bottom. Sine and cosine repeat every lap, so no Unit fold is needed.
        layer.Project = fraction => new Point(
            cx + r * Math.Sin(2 * Math.PI * fraction),
            cy - r * Math.Cos(2 * Math.PI * fraction));
        AddStartMarker(layer, layer.Project(0));
    }

    private void BuildBar(LiveExtrasState state)
    {
        CarLayer layer = _barLayer;
        double w = layer.Host.ActualWidth, h = layer.Host.ActualHeight;
        string key = $"{w}x{h}";
        if (key == layer.LayoutKey) return;
        layer.LayoutKey = key;
        layer.Reset();
        layer.Project = null;
        // Only the width is checked. The bar needs 100 px for its two 41 px end margins plus a
        // usable span.
        if (w < 100) return;
        double left = EdgePad + 30;
        double right = w - EdgePad - 30;
        double y = h / 2;
        Brush muted = ThemeBrush("Brush.Text.Muted", "#555B66");
        layer.Attach(new Line
        {
            X1 = left,
            X2 = right,
            Y1 = y,
            Y2 = y,
            Stroke = ThemeBrush("Brush.Track.Road", "#3A3F47"),
            StrokeThickness = 10,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
        });
        // Eleven ticks every 10% of a lap. The first and last are both the start/finish line,
        // because fraction 1 folds to 0.
        for (int i = 0; i <= 10; i++)
        {
            double x = left + (right - left) * i / 10;
            layer.Attach(new Line
            {
                X1 = x,
                X2 = x,
                Y1 = y + 12,
                Y2 = y + 18,
                Stroke = muted,
                StrokeThickness = 1,
            });
            var label = new TextBlock
            {
                Text = i == 0 || i == 10 ? "S/F" : $"{i * 10}%",
                FontSize = 10,
                Foreground = muted,
            };
            Canvas.SetLeft(label, x - 10);
            Canvas.SetTop(label, y + 20);
            layer.Attach(label);
        }
        // Linear mapping, for example with width 500: left 41, right 459, so fraction 0.5 lands at
        // x = 250.
        layer.Project = fraction => new Point(left + (right - left) * Unit(fraction), y);
    }

    private void SyncDiscs(CarLayer layer, LiveExtrasState state)
    {
        // A layer with no projection shows no discs and no ghost; they are recreated once a layout
        // succeeds.
        if (layer.Project is null)
        {
            layer.Layer.Children.Clear();
            layer.Discs.Clear();
            layer.Ghost = null;
            return;
        }
        var seen = new HashSet<string>();
        foreach (MapCar car in state.Cars)
        {
            string key = CarKey(car);
            seen.Add(key);
            if (!layer.Discs.TryGetValue(key, out var disc))
            {
                disc = new CarDisc();
                layer.Discs[key] = disc;
                layer.Layer.Children.Add(disc.Root);
            }
            StyleDisc(disc, car);
            // The player's disc is on top of everything. Other cars stack by position, so P1 (999)
            // sits above P2 (998). Positions are capped at 999. Cars in the pit drop 2000, which
            // puts them beneath every running car.
            Panel.SetZIndex(disc.Root,
                (car.IsPlayer ? 100000 : 1000 - Math.Min(car.Position, 999)) - (car.InPit ? 2000 : 0));
        }
        // Removes discs for cars missing from this snapshot, both from the overlay canvas and from
        // the dictionary.
        foreach (string gone in layer.Discs.Keys.Where(k => !seen.Contains(k)).ToList())
        {
            layer.Layer.Children.Remove(layer.Discs[gone].Root);
            layer.Discs.Remove(gone);
        }
        if (state.GhostFraction is null)
        {
            if (layer.Ghost is not null)
            {
                layer.Layer.Children.Remove(layer.Ghost);
                layer.Ghost = null;
            }
        }
        else if (layer.Ghost is null)
        {
            layer.Ghost = new Ellipse
            {
                Width = 28,
                Height = 28,
                Stroke = ThemeBrush("Brush.Accent", "#3B82F6"),
                StrokeThickness = 2.5,
                StrokeDashArray = new DoubleCollection { 2, 1.5 },
                ToolTip = "Ghost (reference lap)",
            };
            // Above every non-player disc but below the player's disc, even when the player is in
            // the pit (98000).
            Panel.SetZIndex(layer.Ghost, 50000);
            layer.Layer.Children.Add(layer.Ghost);
        }
    }

    private void StyleDisc(CarDisc disc, MapCar car)
    {
        Brush accent = ThemeBrush("Brush.Accent", "#3B82F6");
        Brush? flag = FlagBrush(car.Flag);
        disc.Root.Opacity = car.InPit ? 0.35 : 1;
        disc.InPit = car.InPit;
        // The halo is shown only for the player. The dot fill comes from the accent brush for the
        // player and from the car's color string for other cars, via the cached brush parse.
        disc.Halo.Visibility = car.IsPlayer ? Visibility.Visible : Visibility.Collapsed;
        disc.Halo.Fill = accent;
        disc.Dot.Fill = car.IsPlayer ? accent : FromHex(car.Color);
        // A flag ring overrides the default outline and is drawn thicker, at 3 px.
        disc.Dot.Stroke = flag ?? (car.IsPlayer ? Brushes.White : Brushes.Black);
        disc.Dot.StrokeThickness = flag is null ? (car.IsPlayer ? 2 : 0.8) : 3;
        // An unknown position of zero or less shows no number; three-digit positions use a smaller
        // font to fit the 22 px dot.
        disc.Number.Text = car.Position <= 0 ? "" : car.Position.ToString();
        disc.Number.FontSize = car.Position >= 100 ? 8 : 10;
        string tip = $"P{car.Position} · {car.Label} {car.Name}"
            + (car.ClassName.Length > 0 ? " · " + car.ClassName : "")
            + (car.Flag.Length > 0 ? " · " + car.Flag + " flag" : "")
            + (car.InPit ? " · in pit" : "");
        // Assigns the tooltip only when its text changes, so an unchanged car does not get a new
        // tooltip object on every redraw.
        if (!Equals(disc.Root.ToolTip, tip))
            disc.Root.ToolTip = tip;
    }

    private static void AddStartMarker(CarLayer layer, Point at)
    {
        // Placed 30 px above the start point so the marker does not cover a disc sitting on the
        // line.
        var marker = new TextBlock { Text = "🏁", FontSize = 14 };
        Canvas.SetLeft(marker, at.X - 8);
        Canvas.SetTop(marker, at.Y - 30);
        layer.Attach(marker);
    }

    private void BuildLegend(LiveExtrasState state)
    {
        // One entry per class of non-player cars, sorted by name. The swatch color is taken from
        // the first car in each group.
        var classes = state.Cars
            .Where(c => !c.IsPlayer && c.ClassName.Length > 0)
            .GroupBy(c => c.ClassName)
            .OrderBy(g => g.Key)
            .Select(g => (Name: g.Key, Color: g.First().Color, Count: g.Count()))
            .ToList();
        string key = string.Join(";", classes.Select(c => $"{c.Name}:{c.Color}:{c.Count}"));
        // Also rebuilds when the panel is empty, so the first call draws even when there are no
        // classes and the key matches its empty initial value.
        if (key == _legendKey && LegendPanel.Children.Count > 0) return;
        _legendKey = key;
        LegendPanel.Children.Clear();
        Brush text = ThemeBrush("Brush.Text", "#E5E7EB");
        Brush accent = ThemeBrush("Brush.Accent", "#3B82F6");
        // The You, Ghost, flag and pit rows are always listed, whether or not such a car is
        // present.
        AddLegendRow(Swatch(accent, Brushes.White, 2), "You", text);
        var ghost = new Ellipse
        {
            Width = 14,
            Height = 14,
            Stroke = accent,
            StrokeThickness = 2,
            StrokeDashArray = new DoubleCollection { 2, 1.5 },
        };
        AddLegendRow(ghost, "Ghost", text);
        foreach (var c in classes)
            AddLegendRow(Swatch(FromHex(c.Color), null, 0), $"{c.Name} ({c.Count})", text);
        AddLegendRow(Swatch(FromHex("#555B66"), FromHex("#FFD400"), 3), "Yellow flag", text);
        AddLegendRow(Swatch(FromHex("#555B66"), FromHex("#2F80ED"), 3), "Blue flag", text);
        AddLegendRow(Swatch(FromHex("#555B66"), FromHex("#E5484D"), 3), "Red flag", text);
        var pit = new Ellipse { Width = 14, Height = 14, Fill = FromHex("#555B66"), Opacity = 0.35 };
        AddLegendRow(pit, "In pit", text);
        LegendPanel.Children.Add(new TextBlock
        {
            Text = "Positions between updates are estimated from each car's recent pace.",
            Foreground = ThemeBrush("Brush.Text.Muted", "#555B66"),
            FontSize = 11,
            Margin = new Thickness(0, 6, 0, 0),
            TextWrapping = TextWrapping.Wrap,
        });
    }

    private void AddLegendRow(UIElement swatch, string label, Brush text)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 3) };
        row.Children.Add(swatch);
        row.Children.Add(new TextBlock
        {
            Text = label,
            Foreground = text,
            FontSize = 12,
            Margin = new Thickness(8, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center,
        });
        LegendPanel.Children.Add(row);
    }

    /// <summary>
    /// A 14 px legend circle. With no ring brush and thickness 0 it draws as fill only.
    /// </summary>
    internal static Ellipse Swatch(Brush fill, Brush? ring = null, double thickness = 0) =>
        new Ellipse { Width = 14, Height = 14, Fill = fill, Stroke = ring, StrokeThickness = thickness };

    /// <summary>Smoothed lap position of one car (or the ghost).</summary>
    private sealed class CarMotion
    {
        /// <summary>
        /// Shown is the fraction drawn each frame, Reported the last reported fraction, Rate the
        /// smoothed laps-per-second rate and At the clock time of the last report, in seconds.
        /// </summary>
        public double Shown;
        public double Reported;
        public double Rate;
        public double At;
    }

    /// <summary>One drawing surface: the host canvas with its static layout
    /// and an overlay canvas holding the car discs.</summary>
    private sealed class CarLayer
    {
        public CarLayer(Canvas host)
        {
            Host = host;
            Layer = new Canvas { IsHitTestVisible = true };
        }

        public Canvas Host { get; }
        public Canvas Layer { get; }
        public Dictionary<string, CarDisc> Discs { get; } = new();
        public Ellipse? Ghost;
        public Func<double, Point>? Project;
        public string LayoutKey = "";
        public bool Horizontal;

        /// <summary>
        /// Clears the static drawing and re-adds the overlay canvas at z-index 1, so the overlay
        /// keeps its discs across relayouts.
        /// </summary>
        public void Reset()
        {
            Host.Children.Clear();
            Host.Children.Add(Layer);
            Panel.SetZIndex(Layer, 1);
        }

        /// <summary>
        /// Inserts just before the overlay, which is always the last child after Reset, so static
        /// drawing stays underneath the discs.
        /// </summary>
        public void Attach(UIElement element) =>
            Host.Children.Insert(Host.Children.Count - 1, element);
    }

    private sealed class CarDisc
    {
        /// <summary>
        /// Offset is the current upward lift in pixels. StackLevel is the bar row (0–2) last
        /// assigned by PlaceDiscs.
        /// </summary>
        public double Offset;
        public int StackLevel;
        public bool InPit;
        public readonly Grid Root;
        public readonly Ellipse Halo;
        public readonly Ellipse Dot;
        public readonly TextBlock Number;

        public CarDisc()
        {
            // Halo, dot and number are stacked in one 30 px grid, so Place can center all three
            // with one position.
            Root = new Grid { Width = 30, Height = 30 };
            Halo = new Ellipse { Width = 30, Height = 30, Opacity = 0.3 };
            Dot = new Ellipse { Width = 22, Height = 22 };
            Number = new TextBlock
            {
                FontWeight = FontWeights.Bold,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Root.Children.Add(Halo);
            Root.Children.Add(Dot);
            Root.Children.Add(Number);
        }
    }
}
