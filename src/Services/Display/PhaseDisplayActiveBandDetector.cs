/*
 * Classifies a magnitude response as low-frequency-limited, broadband or unknown, and proposes a
 * display band for the phase view. Detect keeps bins at or above 20 Hz that lie within 15 dB of
 * the finite peak. From them it derives the band edges, a magnitude-weighted centroid and the span
 * in octaves. IsMajorProfileChange compares a stable detection with a fresh one to decide whether
 * the change is large enough to act on.
 */
using System;
using System.Collections.Generic;
using MineLix.Models;
using MineLix.Services.Ui;

namespace MineLix.Services.Display;

/// <summary>
/// Detects LF-limited vs broadband phase display envelopes from the magnitude response.
/// </summary>
public static class PhaseDisplayActiveBandDetector
{
    public const double LfEnergyHighHz = 250d;
    public const double LfEnergyFractionMin = 0.70d;
    public const double PeakRelativeDb = 15d;
    public const int MinEnergyBins = 5;
    public const double BroadbandHiEdgeMinHz = 1000d;

    public readonly record struct Detection(
        PhaseDisplaySourceKind Kind,
        double LoHz,
        double HiHz,
        double CentroidHz,
        double BandwidthOctaves);

    public static Detection Detect(
        IReadOnlyList<double> frequenciesHz,
        IReadOnlyList<double> magnitudeDb)
    {
        if (frequenciesHz.Count == 0 || frequenciesHz.Count != magnitudeDb.Count)
        {
            // Every Unknown result falls back to a 30–180 Hz band with a NaN centroid and zero
            // bandwidth.
            return new Detection(PhaseDisplaySourceKind.Unknown, 30d, 180d, double.NaN, 0d);
        }

        var magPeak = NoiseTfCoherenceDisplayPolicy.FindFiniteMagnitudePeakDb(magnitudeDb);
        if (!double.IsFinite(magPeak))
        {
            return new Detection(PhaseDisplaySourceKind.Unknown, 30d, 180d, double.NaN, 0d);
        }

        var threshold = magPeak - PeakRelativeDb;
        var energyBins = 0;
        var lfEnergyBins = 0;
        var minHz = double.PositiveInfinity;
        var maxHz = 0d;
        var weightedHz = 0d;
        var weightSum = 0d;

        for (var i = 0; i < frequenciesHz.Count; i++)
        {
            var f = frequenciesHz[i];
            var g = magnitudeDb[i];
            if (!double.IsFinite(f) || f < 20d || !double.IsFinite(g) || g < threshold)
            {
                continue;
            }

            energyBins++;
            if (f <= LfEnergyHighHz)
            {
                lfEnergyBins++;
            }

            if (f < minHz)
            {
                minHz = f;
            }

            if (f > maxHz)
            {
                maxHz = f;
            }

            // The weight grows linearly with dB above the threshold. A bin at the threshold weighs
            // 1, and a bin 10 dB above it weighs 11.
            var w = Math.Max(1e-6, g - threshold + 1d);
            weightedHz += f * w;
            weightSum += w;
        }

        // Fewer than five qualifying bins, or all of them at one frequency, yields Unknown.
        if (energyBins < MinEnergyBins || !double.IsFinite(minHz) || maxHz <= minHz)
        {
            return new Detection(PhaseDisplaySourceKind.Unknown, 30d, 180d, double.NaN, 0d);
        }

        var centroidHz = weightSum > 0d
            ? weightedHz / weightSum
            : Math.Sqrt(minHz * maxHz);
        // Example: edges at 40 and 160 Hz give log2(4) = 2 octaves.
        var bwOct = Math.Log(maxHz / Math.Max(minHz, 20d)) / Math.Log(2d);

        var lfRatio = (double)lfEnergyBins / energyBins;
        // Example: 8 of 10 bins at or below 250 Hz, with the top edge at 400 Hz, is LF-limited.
        // Its band runs from the larger of 20 Hz and 0.9×min up to the lesser of 250 Hz and
        // 1.1×max.
        if (lfRatio >= LfEnergyFractionMin && maxHz < BroadbandHiEdgeMinHz)
        {
            return new Detection(
                PhaseDisplaySourceKind.LfLimited,
                LoHz: Math.Max(20d, minHz * 0.9),
                HiHz: Math.Min(LfEnergyHighHz, maxHz * 1.10),
                centroidHz,
                bwOct);
        }

        // A broadband result widens the top edge by 5%, capped at 20 kHz.
        return new Detection(
            PhaseDisplaySourceKind.Broadband,
            LoHz: Math.Max(20d, minHz * 0.9),
            HiHz: Math.Min(20000d, maxHz * 1.05),
            centroidHz,
            bwOct);
    }

    public static bool IsMajorProfileChange(Detection previousStable, Detection candidate)
    {
        // When either side is Unknown, only a move away from a known kind counts. Unknown to
        // anything, or Unknown to Unknown, is not major.
        if (previousStable.Kind == PhaseDisplaySourceKind.Unknown || candidate.Kind == PhaseDisplaySourceKind.Unknown)
        {
            return previousStable.Kind != candidate.Kind &&
                   previousStable.Kind != PhaseDisplaySourceKind.Unknown;
        }

        if (previousStable.Kind != candidate.Kind)
        {
            return true;
        }

        if (previousStable.Kind == PhaseDisplaySourceKind.LfLimited &&
            candidate.HiHz >= BroadbandHiEdgeMinHz)
        {
            return true;
        }

        // Widening by two or more octaves counts as major. So does the centroid moving two or more
        // octaves either way, such as 50 Hz to 200 Hz giving log2(4) = 2.
        if (candidate.BandwidthOctaves >= previousStable.BandwidthOctaves + 2d)
        {
            return true;
        }

        if (double.IsFinite(previousStable.CentroidHz) && double.IsFinite(candidate.CentroidHz))
        {
            var logDelta = Math.Abs(Math.Log(candidate.CentroidHz / Math.Max(20d, previousStable.CentroidHz)) / Math.Log(2d));
            if (logDelta >= 2d)
            {
                return true;
            }
        }

        return false;
    }
}
