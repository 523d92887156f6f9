/*
 * Supplies display text for the Noise TF view: the phase chart smoothing label, coherence quality
 * wording and the delay status line. The coherence texts all format
 * NoiseTfOperatorQualityCoherenceMean through NoiseTfCoherenceStatusPolicy, so they change
 * together when that mean changes.
 */
using System;
using CommunityToolkit.Mvvm.Input;
using OxyPlot;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;
using MineLix.Services.Ui;
using System.Runtime.CompilerServices;

namespace MineLix.ViewModels;

/// <summary>Magnitude axis, coherence-hidden series view, and Noise TF delay confirm UI.</summary>
public sealed partial class MainViewModel
{
    public string NoiseTfPhaseChartReadabilityModeLabel
    {
        get => NoiseTfPhaseSmoothingPolicy.ToLabel(NoiseTfPhaseChartReadabilityMode);
        set
        {
            // Unrecognised labels, including null, map to None; for example, "1/12 Oct" selects
            // Oct112.
            var resolved = value switch
            {
                "1/48 Oct" => NoiseTfPhaseChartReadabilityMode.Oct148,
                "1/24 Oct" => NoiseTfPhaseChartReadabilityMode.Oct124,
                "1/12 Oct" => NoiseTfPhaseChartReadabilityMode.Oct112,
                "1/6 Oct" => NoiseTfPhaseChartReadabilityMode.Oct16,
                _ => NoiseTfPhaseChartReadabilityMode.None,
            };
            // Assigns only on a change, so the UI echoing the current label causes no redundant
            // property set.
            if (NoiseTfPhaseChartReadabilityMode != resolved)
                NoiseTfPhaseChartReadabilityMode = resolved;
        }
    }

    public string NoiseTfCoherenceReliabilityText =>
        NoiseTfCoherenceStatusPolicy.FormatReliabilityLine(NoiseTfOperatorQualityCoherenceMean);

    public string NoiseTfCoherenceQualityText =>
        NoiseTfCoherenceStatusPolicy.ResolveQualityLabel(NoiseTfOperatorQualityCoherenceMean);

    public string NoiseTfCoherencePercentText =>
        NoiseTfCoherenceStatusPolicy.FormatPercent(NoiseTfOperatorQualityCoherenceMean);

    /// <summary>Short delay state line for basic / compact panel.</summary>
    public string NoiseTfDelayLockStatusLine
    {
        get
        {
            // Checks run in priority order: a locked auto result with a finite effective delay,
            // then raw view while inserted, then inserted, then a candidate status line, then a
            // found delay, and finally the find prompt.
            var locked = _noiseTfLockedAutoResult;
            if (locked is { HasFiniteEffective: true })
            {
                // Invariant culture keeps the decimal point fixed, so 3.456 ms shows as 3.46.
                return string.Create(
                    System.Globalization.CultureInfo.InvariantCulture,
                    $"Delay: {locked.EffectiveDelayMs:0.##} ms — LOCKED");
            }

            if (NoiseTfDelayState.IsRawView && NoiseTfDelayState.IsInserted)
                return $"Delay: {NoiseTfAppliedDelayText} — RAW (anchor kept)";

            if (NoiseTfDelayState.IsInserted)
                return $"Delay: {NoiseTfAppliedDelayText} — LOCKED";

            // The candidate status is used only when it is non-blank and does not start with "Đang
            // tìm"; otherwise it falls through to the generic lines.
            if (!string.IsNullOrWhiteSpace(_noiseTfCandidateStability.State.StatusLine)
                && !_noiseTfCandidateStability.State.StatusLine.StartsWith("Đang tìm", StringComparison.Ordinal))
            {
                return _noiseTfCandidateStability.State.StatusLine;
            }

            if (NoiseTfDelayState.FoundDelayMs.HasValue)
                return $"Delay: {NoiseTfAppliedDelayText} — Ready to Insert";

            return $"Delay: {NoiseTfAppliedDelayText} — Find to lock";
        }
    }

    /// <summary>Unified coherence band wording for quick guide, delay panel, and GetStatus.</summary>
    public string NoiseTfSignalQualityStatusLine =>
        NoiseTfCoherenceStatusPolicy.FormatSignalQualityStatusLine(NoiseTfOperatorQualityCoherenceMean);
}
