/*
 * Turns a dense transfer-function spectrum into a compact, log-spaced trace for Smaart v9 export.
 * The band is clamped to what the options, Nyquist and the source allow, and a geometric grid is
 * built over it. Magnitude and, when its length matches, coherence are resampled onto that grid
 * through SpectrumPlotDisplayPipeline. The mask then lowers poorly coherent points to a dB floor
 * in place. Consecutive grid points that round to the same frequency are dropped last. Every
 * output array stays index-aligned with the frequency array.
 */
using System;
using System.Collections.Generic;
using MineLix.Services.Analysis;

namespace MineLix.Services.Export;

/// <summary>
/// Small helpers used by v9 exporters. The heavier resampling path lives in
/// <see cref="SpectrumPlotDisplayPipeline"/>; this helper only builds dense,
/// optional, compatibility-masked compact trace arrays for Smaart v9 TF exports.
/// </summary>
public static class SmaartV9SafeTraceHelper
{
    public const double DefaultMinHz = 20d;
    public const double DefaultMaxHz = 20000d;
    /// <summary>
    /// At 48 points per octave, 20 Hz to 20 kHz (about 9.97 octaves) gives 479 geometric points
    /// plus an appended 20 kHz end point, well under MaxRows.
    /// </summary>
    public const int PointsPerOctave = 48;
    public const int MaxRows = 1200;
    public const int MinRows = 200;
    public const double LowBandHz = 80d;
    public const double LowBandCoherenceThreshold = 0.60d;
    public const double GlobalCoherenceThreshold = 0.30d;
    public const double MagnitudeFloorDb = -50d;

    public sealed record Options(
        double MinHz = DefaultMinHz,
        double MaxHz = DefaultMaxHz,
        int PointsPerOctave = SmaartV9SafeTraceHelper.PointsPerOctave,
        int MaxRows = SmaartV9SafeTraceHelper.MaxRows);

    public sealed record CompactSpectrumResult(
        double[] FrequencyHz,
        double[] MagnitudeDb,
        double[]? Coherence);

    /// <summary>
    /// Dense log-spaced compact trace writer aligned by index. Rounded-frequency
    /// deduplication is applied by default.
    /// </summary>
    public static CompactSpectrumResult BuildCompactMaskedSpectrum(
        IReadOnlyList<double> sourceFreqHz,
        IReadOnlyList<double> sourceMagDb,
        IReadOnlyList<double> sourceCoherence,
        double sampleRateHz,
        Options? options = null,
        bool dedupeFrequencies = true)
    {
        var opt = options ?? new Options();
        if (sourceFreqHz.Count == 0 || sourceFreqHz.Count != sourceMagDb.Count)
        {
            return new CompactSpectrumResult(Array.Empty<double>(), Array.Empty<double>(), null);
        }

        // A non-positive sample rate falls back to a 20 kHz ceiling instead of a real Nyquist
        // limit.
        double nyquist = sampleRateHz > 0 ? sampleRateHz * 0.5 : DefaultMaxHz;
        // Treats the last source frequency as the highest, so the source is expected in ascending
        // order.
        double srcMax = sourceFreqHz[^1];
        double fMax = Math.Min(opt.MaxHz, Math.Min(nyquist, srcMax));
        // The lower edge never goes below 20 Hz, even if the options ask for less.
        double fMin = Math.Max(opt.MinHz, DefaultMinHz);
        if (fMax <= fMin)
        {
            return new CompactSpectrumResult(Array.Empty<double>(), Array.Empty<double>(), null);
        }

        var grid = BuildLogGrid(fMin, fMax, opt.PointsPerOctave, opt.MaxRows);
        if (grid.Length == 0)
        {
            return new CompactSpectrumResult(Array.Empty<double>(), Array.Empty<double>(), null);
        }

        var mag = SpectrumPlotDisplayPipeline.ResampleLinearLogMagnitude(sourceFreqHz, sourceMagDb, grid);
        double[]? coh = null;
        // Coherence whose length differs from the frequencies is ignored, so the mask sees none
        // and leaves magnitudes unchanged.
        if (sourceCoherence is { Count: > 0 } && sourceCoherence.Count == sourceFreqHz.Count)
        {
            coh = SpectrumPlotDisplayPipeline.ResampleLinearLogMagnitude(sourceFreqHz, sourceCoherence, grid);
        }

        ApplyCompatibilityMask(grid, mag, coh);

        if (!dedupeFrequencies)
        {
            return new CompactSpectrumResult(grid, mag, coh);
        }

        // No phase is passed in here, so the phase output is discarded.
        var (fReduced, mReduced, _, cReduced) = DedupeRoundedFrequencies(grid, mag, null, coh);
        return new CompactSpectrumResult(fReduced, mReduced, cReduced);
    }

    public static void ApplyCompatibilityMask(
        IReadOnlyList<double> frequenciesHz,
        double[] magnitudeDb,
        double[]? coherence,
        double lowBandHz = LowBandHz,
        double lowBandCoherenceThreshold = LowBandCoherenceThreshold,
        double globalCoherenceThreshold = GlobalCoherenceThreshold,
        double magnitudeFloorDb = MagnitudeFloorDb)
    {
        // Arrays of different lengths are left unmasked rather than partially processed.
        if (frequenciesHz.Count != magnitudeDb.Length)
        {
            return;
        }

        for (var i = 0; i < magnitudeDb.Length; i++)
        {
            if (!double.IsFinite(magnitudeDb[i]))
            {
                continue;
            }

            // Missing or non-finite coherence counts as 1, which never triggers either threshold.
            var coh = coherence is not null && i < coherence.Length && double.IsFinite(coherence[i])
                ? coherence[i]
                : 1d;

            // Below 80 Hz the stricter 0.60 threshold applies. For example, coherence 0.45 at 50
            // Hz is floored, while the same 0.45 at 200 Hz passes the 0.30 global check. Math.Min
            // only lowers values, so points already under -50 dB keep their value.
            if (frequenciesHz[i] < lowBandHz && coh < lowBandCoherenceThreshold)
            {
                magnitudeDb[i] = Math.Min(magnitudeDb[i], magnitudeFloorDb);
                continue;
            }

            if (coh < globalCoherenceThreshold)
            {
                magnitudeDb[i] = Math.Min(magnitudeDb[i], magnitudeFloorDb);
            }
        }
    }

    /// <summary>Dense log-spaced compact grid (bounded rows, index-aligned).</summary>
    public static double[] BuildLogGrid(double fMin, double fMax, int pointsPerOctave, int maxPoints)
    {
        if (fMin <= 0 || fMax <= fMin || pointsPerOctave < 1 || maxPoints < 2)
        {
            return Array.Empty<double>();
        }

        var step = 1.0 / pointsPerOctave;
        var ratio = Math.Pow(2d, step);
        var capacity = Math.Min(maxPoints, 2048);
        var grid = new List<double>(capacity);

        var f = fMin;
        // Each step multiplies by 2^(1/pointsPerOctave), so frequencies stay evenly spaced on a
        // log axis.
        while (f <= fMax && grid.Count < maxPoints)
        {
            grid.Add(f);
            f *= ratio;
        }

        // Appends fMax when the last point falls short of it by more than 0.1%. If the loop
        // stopped at maxPoints, the grid can hold maxPoints + 1 entries.
        if (grid.Count == 0 || grid[^1] < fMax * 0.999)
        {
            grid.Add(fMax);
        }

        return grid.ToArray();
    }

    internal static (double[] Freq, double[] Mag, double[]? Phase, double[]? Coh) DedupeRoundedFrequencies(
        double[] grid,
        double[] mag,
        double[]? phaseDeg,
        double[]? coherence)
    {
        var outFreq = new List<double>(grid.Length);
        var outMag = new List<double>(grid.Length);
        var outPhase = phaseDeg is null ? null : new List<double>(grid.Length);
        var outCoh = coherence is null ? null : new List<double>(grid.Length);

        double? prev = null;
        for (var i = 0; i < grid.Length; i++)
        {
            // Frequencies are rounded to 6 decimals. The rounded value is what gets emitted, and
            // only a point equal to the previous kept one is dropped, so only consecutive
            // duplicates are removed.
            var f = Math.Round(grid[i], 6, MidpointRounding.AwayFromZero);
            if (prev.HasValue && Math.Abs(f - prev.Value) < 1e-9)
            {
                continue;
            }

            outFreq.Add(f);
            outMag.Add(mag[i]);
            // Phase and coherence, when present, must be at least as long as the grid, because
            // they are indexed with it.
            outPhase?.Add(phaseDeg![i]);
            outCoh?.Add(coherence![i]);
            prev = f;
        }

        return (outFreq.ToArray(), outMag.ToArray(), outPhase?.ToArray(), outCoh?.ToArray());
    }
}
