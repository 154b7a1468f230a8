using System.Text.Json;

namespace Minotra.Domain.Strategy;

/// <summary>
/// The shape of a circuit as just the XZ outline - one averaged
/// point per fraction of the lap.
///
/// Each bin averages the positions reported at its fraction of
/// the lap. A bin stops taking points once it holds enough of them
/// (<see cref="Enough"/>).
/// </summary>
public sealed class TrackOutline
{
    /// <summary>
    /// Resolution along the lap.
    /// </summary>
    public const int Bins = 400;

    /// <summary>
    /// Points a bin averages before it stops taking more.
    ///
    /// Bounds how much one bin is fed, so a track driven all day
    /// keeps the average settled over its first laps.
    /// </summary>
    const int Enough = 50;

    public string Track { get; }

    /// <summary>
    /// The points - read through <see cref="Coverage"/> and
    /// <see cref="PointAt"/>, the arrays are the accumulation.
    /// </summary>
    readonly double[] x = new double[Bins];
    readonly double[] z = new double[Bins];
    readonly int[] n = new int[Bins];

    public TrackOutline(string track) => Track = track;

    /// <summary>
    /// Share of the lap's bins that hold at least one point.
    /// </summary>
    public double Coverage => n.Count(c => c > 0) / (double) Bins;

    /// <summary>
    /// True when at least nine tenths of the lap is known.
    /// </summary>
    public bool IsUsable => Coverage >= 0.9;

    /// <summary>
    /// Folds one position report into the outline.
    ///
    /// Anything unlocatable is dropped - no track fraction, not
    /// a point in the world, or sitting on the origin.
    /// </summary>
    public void Add(double fraction, double x, double z)
    {
        // A fraction of exactly 1 would index bin 400, past the arrays.
        if (fraction < 0 || fraction >= 1
            || double.IsNaN(x) || double.IsNaN(z)
            || (Math.Abs(x) < 0.1 && Math.Abs(z) < 0.1))
            return;

        var bin = (int) (fraction * Bins);
        // Once a bin is full, further reports for it are ignored rather than replacing old ones.
        if (this.n[bin] >= Enough) return;

        this.x[bin] += x;
        this.z[bin] += z;
        this.n[bin]++;
    }

    /// <summary>
    /// Where the circuit is at a track fraction - interpolated
    /// between the nearest known bins either side.
    /// </summary>
    /// <returns>
    /// The world point, or null with nothing usable around it.
    /// </returns>
    public (double X, double Z)? PointAt(double fraction)
    {
        if (Coverage == 0) return null;

        // fractions outside 0..1 fold back onto the circuit
        fraction = (fraction % 1 + 1) % 1;

        // bins are positions around the circuit, so the ends wrap
        // together
        var at = fraction * Bins - 0.5;
        // Bin i covers fractions i/400 up to (i+1)/400 and its point sits at i + 0.5, hence the
        // half-bin shift. Fraction 0.5 gives at = 199.5, so bins 199 and 200 each get half the
        // weight.
        var before = (int) Math.Floor(at);

        // Near fraction 0, before is -1; Nearest wraps it to bin 399. With only one bin known,
        // lower and upper are that same bin.
        var lower = Nearest(before, -1);
        var upper = Nearest(before + 1, 1);
        if (lower < 0 || upper < 0) return null;

        var (lowerX, lowerZ) = Average(lower);
        var (upperX, upperZ) = Average(upper);

        // distances to the known bins either side, counting the empty
        // bins skipped over, so the weight follows the real spacing
        var span = Gap(before, lower, -1) + (at - before);
        var next = Gap(before + 1, upper, 1) + (before + 1 - at);
        var full = span + next;

        var weight = full > 0 ? span / full : 0;
        return (lowerX + (upperX - lowerX) * weight,
                lowerZ + (upperZ - lowerZ) * weight);
    }

    /// <summary>
    /// Every known bin's averaged point, skipping empty ones.
    /// </summary>
    public List<(double X, double Z)> Points() =>
        Enumerable.Range(0, Bins).Where(Has).Select(Average).ToList();

    /// <summary>
    /// Where a bin averages to.
    /// </summary>
    (double X, double Z) Average(int bin) =>
        (x[bin] / n[bin], z[bin] / n[bin]);

    /// <summary>
    /// The nearest bin holding points, stepping from a start -
    /// -1 stepping backwards, 1 forwards, wrapping the lap.
    /// </summary>
    int Nearest(int bin, int direction)
    {
        for (var step = 0; step < Bins; step++)
        {
            // C#'s % keeps the dividend's sign, so the extra + Bins is needed to keep negatives in
            // range: -1 becomes 399.
            var index = ((bin + direction * step) % Bins + Bins) % Bins;
            if (n[index] > 0) return index;
        }

        return -1;
    }

    /// <summary>
    /// How many bins separate two going a direction, wrapping the lap.
    /// </summary>
    static int Gap(int from, int to, int direction) =>
        ((direction > 0 ? to - from : from - to) % Bins + Bins) % Bins;

    /// <summary>
    /// The outline as JSON - each bin's averaged point rounded to
    /// two decimals, <c>null</c> for empty bins.
    /// </summary>
    public string ToJson()
    {
        // Rounding to two decimals means a reload can differ from the live averages by up to
        // 0.005.
        var points = Enumerable.Range(0, Bins)
            .Select(bin => Has(bin)
                ? new[] { Math.Round(x[bin] / n[bin], 2), Math.Round(z[bin] / n[bin], 2) }
                : null)
            .ToArray();

        return JsonSerializer.Serialize(new Outline(Track, points));
    }

    /// <summary>
    /// Whether a bin has any points.
    /// </summary>
    bool Has(int bin) => n[bin] > 0;

    /// <summary>
    /// Takes back what <see cref="ToJson"/> wrote - each point as
    /// one averaged sample.
    /// </summary>
    public static TrackOutline FromJson(string json)
    {
        var outline = JsonSerializer.Deserialize<Outline>(json)
            ?? throw new InvalidDataException("No outline.");

        var result = new TrackOutline(outline.Track);

        // Extra entries past Bins are ignored, and a shorter list leaves the remaining bins empty.
        for (var bin = 0; bin < Math.Min(Bins, outline.Points.Length); bin++)
        {
            var point = outline.Points[bin];
            // Nulls and entries that aren't [x,z] pairs leave the bin empty.
            if (point is not { Length: 2 }) continue;

            result.x[bin] = point[0];
            result.z[bin] = point[1];
            // A count of one makes the stored value its own average. A later Add then weighs it as
            // a single sample: a loaded 10 plus a reported 20 averages to 15.
            result.n[bin] = 1;
        }

        return result;
    }

    /// <summary>
    /// The serialized form of an outline.
    /// </summary>
    /// <param name="Points"><c>[x,z]</c> per bin, <c>null</c> where unknown.</param>
    sealed record Outline(string Track, double[][] Points);
}
