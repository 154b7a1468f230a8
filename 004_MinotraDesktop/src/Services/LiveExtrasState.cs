/*
 * Immutable snapshot of live session extras (track outline, map cars, ghost fraction, traffic
 * events, caution advice, rejoin text), plus a shared empty instance.
 */
using System;
using System.Collections.Generic;
using Minotra.Domain.Strategy;

namespace Minotra.Desktop.Services;

public sealed record LiveExtrasState(
    string Track,
    IReadOnlyList<(double X, double Z)> Outline,
    bool OutlineUsable,
    double OutlineCoverage,
    IReadOnlyList<MapCar> Cars,
    double? GhostFraction,
    string GhostNote,
    IReadOnlyList<TrafficEvent> Traffic,
    CautionAdvice? Caution,
    string RejoinText = "",
    int[]? YellowSectors= null)
{
    /// <summary>The map id of the player's own car.</summary>
    public const string SelfRole = "player";

    /// <summary>
    /// Every list here is empty rather than null; only GhostFraction, Caution and the defaulted
    /// YellowSectors are null, with OutlineUsable false and coverage zero.
    /// </summary>
    public static readonly LiveExtrasState Empty = new(string.Empty, Array.Empty<(double, double)>(), false, 0, Array.Empty<MapCar>(), null, string.Empty, Array.Empty<TrafficEvent>(), null, string.Empty);
}
