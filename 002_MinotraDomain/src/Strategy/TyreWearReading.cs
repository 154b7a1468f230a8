using System;
using System.Linq;

namespace Minotra.Domain.Strategy;

/// <summary>The tyre channels → a worn fraction (0 = new tyre). Direction is learned
/// from the channels, never assumed, and the worn figure is the <b>worst</b> corner.
/// Until a direction is known there is no reading (null). In the pit lane the
/// anchor is cleared and the next sample becomes the new one.</summary>
public sealed class TyreWearReading
{
    int _direction;     // 0 unknown, +1 increasing, -1 decreasing
    float _start = -1;  // raw mean at the new set
    public float? Worn(float[] raw, bool inPitLane = false)
    {
        if (inPitLane) { _start = -1; return null; }
        if (raw is null || raw.Length == 0) return null;
        var top = raw.Max();
        if (top <= 0) return null;
        // A top reading above 1.5 is taken as 0–100 and scaled down. A 0–1 channel never gets
        // there.
        var pct = top > 1.5f;                      // 0–100 vs 0–1
        var dir = _direction >= 0 ? raw.Max() : raw.Min();
        var wornDir = dir / (pct ? 100f : 1f);
        var avgWorn = raw.Average() / (pct ? 100f : 1f);
        if (_start < 0) { _start = avgWorn; return null; }        // anchor at the new set
        // While the direction is unknown, a jump in the mean of over 0.25 re-anchors rather than
        // setting a direction.
        if (Math.Abs(avgWorn - _start) > 0.25f && _direction == 0)
        { _start = avgWorn; return null; }                        // a change happened
        if (_direction == 0)
        {
            // The mean must drift over 0.01 from the anchor. Once set, only KnownDirection or
            // Reset changes the direction.
            if (avgWorn - _start > 0.01f) _direction = 1;
            else if (_start - avgWorn > 0.01f) _direction = -1;
            else return null;
            dir = _direction > 0 ? raw.Max() : raw.Min();
            wornDir = dir / (pct ? 100f : 1f);                    // fixes the direction
        }
        // Decreasing channels are read as life left, so worn is 1 − min. Corners 0.9, 0.8, 0.85
        // and 0.95 give 0.2.
        return Math.Clamp(_direction > 0 ? wornDir : 1f - wornDir, 0f, 1f);   // worst corner
    }
    /// <summary>Sets the direction directly instead of learning it.</summary>
    public void KnownDirection(int direction) { _direction = Math.Sign(direction); }
    /// <summary>A new stint began: the next sample is the zero.</summary>
    public void NewStint() { _start = -1; }
    public void Reset() { _start = -1; _direction = 0; }
}
