/*
 * Maps a free-text polarity decision reason to a source kind (Direct IR, IR plus phase, phase
 * fallback or unknown) and formats the matching diagnostic and Vietnamese confidence lines.
 * Resolve decides the kind by case-insensitive substring tests run in a fixed order.
 * FormatDiagnosticLine and FormatConfidenceDetailVi then take that kind, so the text shown always
 * follows the resolved source.
 */
using System;
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// Classifies polarity source from the policy decision reason (Direct IR, IR+Phase, or Phase fallback).
/// </summary>
public static class SweepPolaritySourceHelper
{
    public static SweepPolaritySourceKind Resolve(string? decisionReason)
    {
        if (string.IsNullOrWhiteSpace(decisionReason))
        {
            return SweepPolaritySourceKind.Unknown;
        }

        // Order matters: "phase_fallback" is tested first, and "ir_phase_agree" must come before
        // the generic "agree" test below, or it would be classed as DirectIr.
        if (decisionReason.Contains("phase_fallback", StringComparison.OrdinalIgnoreCase))
        {
            return SweepPolaritySourceKind.PhaseFallback;
        }

        if (decisionReason.Contains("ir_phase_agree", StringComparison.OrdinalIgnoreCase))
        {
            return SweepPolaritySourceKind.IrAndPhase;
        }

        // Any remaining reason that contains one of these fragments, including plain "agree" or
        // "confirm", is treated as Direct IR. A non-empty reason that matches nothing is Unknown.
        if (decisionReason.Contains("onset", StringComparison.OrdinalIgnoreCase)
            || decisionReason.Contains("salvage", StringComparison.OrdinalIgnoreCase)
            || decisionReason.Contains("acoustic_system", StringComparison.OrdinalIgnoreCase)
            || decisionReason.Contains("bass_only", StringComparison.OrdinalIgnoreCase)
            || decisionReason.Contains("treble_only", StringComparison.OrdinalIgnoreCase)
            || decisionReason.Contains("agree", StringComparison.OrdinalIgnoreCase)
            || decisionReason.Contains("confirm", StringComparison.OrdinalIgnoreCase))
        {
            return SweepPolaritySourceKind.DirectIr;
        }

        return SweepPolaritySourceKind.Unknown;
    }

    /// <summary>Detail line under the Confidence row.</summary>
    public static string FormatDiagnosticLine(SweepPolaritySourceKind source) =>
        source switch
        {
            SweepPolaritySourceKind.DirectIr => "Polarity source: Direct IR",
            SweepPolaritySourceKind.IrAndPhase => "Polarity source: IR + Phase",
            SweepPolaritySourceKind.PhaseFallback => "Polarity source: Phase fallback",
            _ => "Polarity source: Unknown",
        };

    /// <summary>Vietnamese comment after  |  in confidence row — must match polarity source.</summary>
    public static string FormatConfidenceDetailVi(
        SweepPolarityConfidenceTier tier,
        SweepPolaritySourceKind source)
    {
        // Phase fallback always shows the medium phase-based text, whatever the tier.
        if (source == SweepPolaritySourceKind.PhaseFallback)
        {
            return "Trung bình — xác định bằng phase";
        }

        if (source == SweepPolaritySourceKind.IrAndPhase
            && tier is SweepPolarityConfidenceTier.Good or SweepPolarityConfidenceTier.Excellent)
        {
            return "Tốt — IR và phase đồng thuận";
        }

        // Other cases turn the tier into a representative score (Excellent 0.85, Good 0.70, Medium
        // 0.55, anything else 0) and hand it to the shared display formatter.
        double score = tier switch
        {
            SweepPolarityConfidenceTier.Excellent => 0.85,
            SweepPolarityConfidenceTier.Good => 0.70,
            SweepPolarityConfidenceTier.Medium => 0.55,
            _ => 0.0,
        };

        return SweepPolarityDecisionPolicy.FormatConfidenceDisplayLine(score, tier);
    }
}
