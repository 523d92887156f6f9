/*
 * Runs three fixed frequency bands through a shared FFT workspace and reduces the per-band
 * polarity signs to one diagnostic consensus. AnalyzeDiagnosticBands returns one result per band,
 * in table order. ResolveConsensus takes that list, keeps only valid Positive or Negative bands,
 * and reports agreement or mismatch with a short summary string. Nothing here writes back to the
 * workspace or keeps state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// Result of a single diagnostic band in <see cref="SweepPolarityBandConsensus"/>.
/// </summary>
public readonly struct SweepPolarityDiagnosticBandResult
{
    public required string Label { get; init; }

    public required double UnityLowHz { get; init; }

    public required double UnityHighHz { get; init; }

    public required MeasuredPolarityKind Sign { get; init; }

    public required double Confidence { get; init; }

    public required double DirectPeak { get; init; }

    public required double OppositePeak { get; init; }

    public required double DirectToOppositeRatio { get; init; }

    public required bool IsValid { get; init; }

    public string FormatDiagnosticLine()
    {
        if (!IsValid)
        {
            return $"{Label}: —";
        }

        return $"{Label}: {Sign} conf={Confidence:0.00} D/O={DirectToOppositeRatio:0.00}";
    }
}

/// <summary>
/// Three-band polarity consensus (300–800 / 800–2000 / 2000–6000 Hz) — diagnostic only, not used for final polarity decision.
/// </summary>
public static class SweepPolarityBandConsensus
{
    /// <summary>
    /// Each row is a label, a fade-in start and end, a unity range, and a fade-out start and end.
    /// Example: the first band rises from 250 to 300 Hz, is flat from 300 to 800 Hz and falls to
    /// 900 Hz.
    /// </summary>
    private static readonly (string label, double lo, double hi, double uLo, double uHi, double tLo, double tHi)[] Bands =
    {
        ("300–800 Hz", 250, 300, 300, 800, 800, 900),
        ("800–2000 Hz", 700, 800, 800, 2000, 2000, 2200),
        ("2000–6000 Hz", 1800, 2000, 2000, 6000, 6000, 6500),
    };

    /// <summary>Analyzes three diagnostic bands from a cached workspace (no persistent state).</summary>
    public static IReadOnlyList<SweepPolarityDiagnosticBandResult> AnalyzeDiagnosticBands(
        SweepPolarityFftWorkspace ws)
    {
        var results = new List<SweepPolarityDiagnosticBandResult>(Bands.Length);

        // The deconstruction is positional, so the six numbers reach AnalyzeTaperedBand in table
        // order whatever the local names say; only uLo and uHi are also stored on the result.
        foreach (var (label, tLo, tHi, uLo, uHi, outS, outE) in Bands)
        {
            var cand = ws.AnalyzeTaperedBand(tLo, tHi, uLo, uHi, outS, outE, isPrimary: false, out _);

            // Without onset detail, OppositePeak and the ratio fall back to 0 and DirectPeak uses
            // the candidate's SignedPeak. Note that DirectPeak receives the central-lobe value and
            // OppositePeak receives OppositePostRingPeak.
            var onset = cand.OnsetDetail;
            double direct = onset?.OppositePostRingPeak ?? 0.0;
            double central = onset?.CentralLobeSignedPeak ?? cand.SignedPeak;
            double ratio = onset?.DirectToOppositeRatio ?? 0.0;

            results.Add(new SweepPolarityDiagnosticBandResult
            {
                Label = label,
                UnityLowHz = uLo,
                UnityHighHz = uHi,
                Sign = cand.Polarity,
                Confidence = cand.CandidateConfidence,
                DirectPeak = central,
                OppositePeak = direct,
                DirectToOppositeRatio = ratio,
                IsValid = cand.IsValid,
            });
        }

        return results;
    }

    /// <summary>
    /// Produces a consensus summary across valid bands. Does NOT override the primary polarity — diagnostics only.
    /// </summary>
    public static MeasuredPolarityKind ResolveConsensus(
        IReadOnlyList<SweepPolarityDiagnosticBandResult> bands,
        out string summary)
    {
        summary = "—";
        // An empty list keeps the "—" summary and returns Unknown.
        if (bands.Count == 0)
        {
            return MeasuredPolarityKind.Unknown;
        }

        // Valid bands whose sign is Unknown or Mixed are dropped here, so they do not count toward
        // agreement.
        var valid = bands.Where(b => b.IsValid && b.Sign is MeasuredPolarityKind.Positive or MeasuredPolarityKind.Negative).ToList();
        if (valid.Count == 0)
        {
            summary = "no valid bands";
            return MeasuredPolarityKind.Unknown;
        }

        int posCount = valid.Count(b => b.Sign == MeasuredPolarityKind.Positive);
        int negCount = valid.Count(b => b.Sign == MeasuredPolarityKind.Negative);
        // A single disagreeing band is enough to give Mixed, whatever the majority.
        if (posCount > 0 && negCount > 0)
        {
            summary = "band mismatch";
            return MeasuredPolarityKind.Mixed;
        }

        var primary = posCount > 0 ? MeasuredPolarityKind.Positive : MeasuredPolarityKind.Negative;
        // The denominator counts all bands, including invalid ones. Example: two valid Positive
        // bands out of three gives "2/3 agree Positive".
        summary = $"{valid.Count}/{bands.Count} agree {primary}";
        return primary;
    }
}
