/*
 * Holds one float value and four float arrays as a positional record.
 */
using Minotra.Domain;
using static Minotra.Domain.AiLineMath;
namespace Minotra.Desktop.Services;

/// <summary>
/// Record equality compares these arrays by reference, not by contents.
/// </summary>
public sealed record CoachReferenceData(float LapS,float[] Ms,float[] Speed,float[] Gas,float[] Brake);
