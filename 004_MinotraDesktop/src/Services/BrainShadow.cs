using System.IO;
using System.Text.Json;
using Minotra.Domain.Strategy;
using Minotra.Domain.Strategy.Brain;
using Telemetry.Core;

namespace Minotra.Desktop.Services;

/// <summary>Shadow observer: runs the pure <see cref="StrategyBrain"/>
/// beside the live chain and records its decision when it DIFFERS from the
/// live call — the first real data for "calls now defend the plan"
/// (and for the widget win lines, which share the reason text). Reads
/// only: the brain's output never fires a call or reaches the feed from here,
/// so shipping this can't move race behavior, and a shadow-path exception can
/// never touch the live path. Production caller is the desk presenter.</summary>
public sealed class BrainShadow
{
    /// <summary>The brain's most recent opinion.</summary>
    public BrainDecision? Last { get; private set; }

    /// <summary>How many observed calls disagreed — a quick "does the brain
    /// reproduce the engine we trust?" health number.</summary>
    public int Disagreements { get; private set; }

    /// <summary>
    /// Description of the last line written, used to suppress repeats. Reset clears it, so the next
    /// observation always writes.
    /// </summary>
    private string? _lastLogged;

    public void Observe(string game, string? track, int lap, StrategyCall live, CallInputs inputs, BrainContext ctx, PlanLocks locks)
    {
        // Decide sits inside the try as well as the file write, so a throwing brain and a failed
        // write are both swallowed.
        try
        {
            var decision = StrategyBrain.Decide(inputs, ctx, locks);
            // This is set before the repeat check, so Last follows every observation even when
            // nothing is logged.
            Last = decision;
            var mapped = StrategyBrain.LegacyKind(decision.Call.Kind);
            // The brain's kind is compared only after LegacyKind maps it, never as the raw kind.
            var agrees = mapped == live.Kind;
            var desc = agrees
                ? alz.asu.Et()
                : live.Kind + alz.asu.Bs() + decision.Call.Kind + alz.asu.Bs() + decision.Call.Reason;

            // Only log when the opinion changes — a long quiet run shouldn't
            // flood the log with one line per tick.
            if (desc == _lastLogged)
            {
                return;
            }
            // This is stored before the write, so a failed write is not retried while the
            // description stays the same.
            _lastLogged = desc;
            // This counts logged changes, not ticks. A disagreement repeated with identical text
            // counts once, but it counts again if an agreement comes between.
            if (!agrees) Disagreements++;

            var line = JsonSerializer.Serialize(new
            {
                at = DateTimeOffset.Now,
                game,
                track,
                lap,
                agrees,
                live = new { kind = live.Kind, msg = live.Message },
                brain = new
                {
                    kind = decision.Call.Kind.ToString(),
                    mapped,
                    priority = decision.Call.Priority.ToString(),
                    reason = decision.Call.Reason,
                    target = decision.Call.TargetLap,
                    isOverride = decision.Call.IsOverride,
                    advisory = decision.Advisory is null ? null : $"{decision.Advisory.Kind}{alz.asu.Cw()}{decision.Advisory.Reason}",
                },
                inputs,
            });
            var logsDir = AppPaths.LogsDir;
            // The directory is created on every write, so a deleted logs folder is rebuilt.
            Directory.CreateDirectory(logsDir);
            File.AppendAllText(
                Path.Combine(logsDir, $"{alz.asu.EU()}{DateTime.Now:yyyy-MM-dd}{alz.asu.Eu()}"),
                line + Environment.NewLine);
        }
        catch
        {
            // Shadow observation is advisory-of-advisory: never let it raise.
        }
    }

    public void Reset()
    {
        _lastLogged = null;
        Last = null;
        Disagreements = 0;
    }
}
