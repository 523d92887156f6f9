/*
 * Decides whether the reference signal of an external TF/DSP measurement looks dry or may already
 * be filtered, and formats that verdict for logs. Analyze checks the preconditions in a fixed
 * order, then takes TF band medians, using the supplied ones or computing them from the frequency
 * and magnitude arrays. A REF/MIC spectrum verdict, when given, decides first; otherwise a
 * flat-mid-band and HPF-shape heuristic decides. Build packages every outcome together with a
 * technical detail string, and BuildLogLines turns an input and its result into log lines. All
 * members are static and keep no shared state.
 */
using System.Globalization;
using MineLix.Models;
using MineLix.Services.Measurement;

namespace MineLix.Services.Diagnostics;

/// <summary>
/// Диагностика ссылочного сигнала по TF и краткому REF/MIC spectrum — не калибровка и не EQ.
/// </summary>
public static class RefPathDiagnosticAnalyzer
{
    /// <summary>
    /// The 100–1000 Hz and 1–8 kHz medians count as flat only when they differ by strictly less
    /// than this.
    /// </summary>
    public const double MidBandFlatDeltaThresholdDb = 1.5;
    /// <summary>
    /// The low region must sit more than this far below the mid reference for an HPF shape to
    /// count; a drop of exactly 3 dB still counts as a shape, because the test is a strict
    /// greater-than on the negated threshold.
    /// </summary>
    public const double HpfShapeMinDropBelowMidDb = 3.0;
    /// <summary>
    /// Lower bound of the 70–150 Hz median; the upper bound also closes the 80–150 Hz band.
    /// </summary>
    public const double HpfRegionLoHz = 70.0;
    public const double HpfRegionHiHz = 150.0;

    /// <param name="HasSeparateRefMicSpectra">Доступны отдельные кривые REF и MIC (не REF/MIC).</param>
    /// <param name="SpectrumVerdict">Вердикт full-band REF/MIC.</param>
    /// <param name="SpectrumBands">Медианы REF/MIC по полосам.</param>
    public sealed record Input(
        SweepTestMeasurementMode? SmartMeasureMode,
        BetaIoCheckState CheckIoState,
        bool DelayTrusted,
        bool LastSweepValid,
        IReadOnlyList<double> FrequenciesHz,
        IReadOnlyList<double> MagnitudeDb,
        double? TfMedianDb80To150,
        double? TfMedianDb100To1000,
        double? TfMedianDb1kTo8k,
        double? TfMedianDb80To12000,
        double? DelayMs,
        double? Correlation,
        double? RefGenCorr,
        double? MicGenCorr,
        double? RefMicCorrAtDelay,
        string? RoutingText,
        bool? FingerprintMatch,
        bool HasSeparateRefMicSpectra = false,
        RefMicSpectrumAnalyzer.RefMicSpectrumVerdict? SpectrumVerdict = null,
        RefMicSpectrumAnalyzer.BandMedians? SpectrumBands = null,
        string? SpectrumVerdictReason = null);

    /// <summary>
    /// The three medians are the ones the verdict was based on; the gate exits return them as null,
    /// and the Unknown exit carries whichever of them were available.
    /// </summary>
    public sealed record Result(
        RefPathVerdict Verdict,
        string Reason,
        string TechnicalDetail,
        UserFacingError? UserWarning,
        double? TfMedianDb80To150,
        double? TfMedianDb100To1000,
        double? TfMedianDb1kTo8k);

    /// <summary>
    /// NotApplicable comes from the mode, IO, delay and sweep gates; Unknown comes from missing TF
    /// data or medians.
    /// </summary>
    public enum RefPathVerdict
    {
        NotApplicable,
        Unknown,
        DryRefLikely,
        PossibleFilteredRef,
    }

    /// <summary>
    /// The gates run in order and the first failure names the reason, so a run failing several
    /// gates reports only the earliest one.
    /// </summary>
    public static Result Analyze(Input input)
    {
        ArgumentNullException.ThrowIfNull(input);

        if (input.SmartMeasureMode != SweepTestMeasurementMode.ExternalTfDsp)
        {
            return Build(
                RefPathVerdict.NotApplicable,
                "mode is not ExternalTfDsp",
                input,
                null,
                null,
                null);
        }

        if (input.CheckIoState != BetaIoCheckState.Pass)
        {
            return Build(
                RefPathVerdict.NotApplicable,
                $"checkIoState is {input.CheckIoState}",
                input,
                null,
                null,
                null);
        }

        if (!input.DelayTrusted)
        {
            return Build(
                RefPathVerdict.NotApplicable,
                "delay not trusted",
                input,
                null,
                null,
                null);
        }

        if (!input.LastSweepValid)
        {
            return Build(
                RefPathVerdict.NotApplicable,
                "last sweep not valid",
                input,
                null,
                null,
                null);
        }

        // Null or empty TF arrays give Unknown rather than NotApplicable, since the run itself
        // passed every gate.
        if (input.FrequenciesHz is null || input.MagnitudeDb is null ||
            input.FrequenciesHz.Count == 0 || input.MagnitudeDb.Count == 0)
        {
            return Build(
                RefPathVerdict.Unknown,
                "separate REF/MIC spectra unavailable",
                input,
                null,
                null,
                null);
        }

        // A supplied median wins, and computation from the arrays happens only when it is null;
        // this band runs from 80 Hz up to the HPF region top of 150 Hz.
        var tf80 = input.TfMedianDb80To150
            ?? RepeatSweepDiagnosticsService.ComputeMedianDbInBand(
                input.FrequenciesHz,
                input.MagnitudeDb,
                80.0,
                HpfRegionHiHz);
        var mid100 = input.TfMedianDb100To1000
            ?? RepeatSweepDiagnosticsService.ComputeMedianDbInBand(
                input.FrequenciesHz,
                input.MagnitudeDb,
                100.0,
                1000.0);
        var tf1k = input.TfMedianDb1kTo8k
            ?? RepeatSweepDiagnosticsService.ComputeMedianDbInBand(
                input.FrequenciesHz,
                input.MagnitudeDb,
                1000.0,
                8000.0);

        // If any of the three medians is missing the verdict is Unknown, but the medians that were
        // found are still reported.
        if (tf80 is null || mid100 is null || tf1k is null)
        {
            return Build(
                RefPathVerdict.Unknown,
                "insufficient TF band medians",
                input,
                tf80,
                mid100,
                tf1k);
        }

        // These three medians are always computed from the arrays, may be null, and feed only the
        // shape test and the detail string.
        var tf70to150 = RepeatSweepDiagnosticsService.ComputeMedianDbInBand(
            input.FrequenciesHz,
            input.MagnitudeDb,
            HpfRegionLoHz,
            HpfRegionHiHz);
        var tf500to750 = RepeatSweepDiagnosticsService.ComputeMedianDbInBand(
            input.FrequenciesHz,
            input.MagnitudeDb,
            500.0,
            750.0);
        var tf80to100 = RepeatSweepDiagnosticsService.ComputeMedianDbInBand(
            input.FrequenciesHz,
            input.MagnitudeDb,
            80.0,
            100.0);

        // For example, mid100 = -0.4 and tf1k = 0.6 give |−1.0| = 1.0 < 1.5, so the mid bands
        // count as flat.
        var midBandsFlat = Math.Abs(mid100.Value - tf1k.Value) < MidBandFlatDeltaThresholdDb;
        // The narrower 80–100 Hz band is preferred and 80–150 Hz is the fallback; e.g. tf80to100 =
        // -5 with tf1k = 0 gives -5 > -3 false, so an HPF shape is present.
        var noHpfShape = tf80to100 is not null
            ? tf80to100.Value - tf1k.Value > -HpfShapeMinDropBelowMidDb
            : tf80.Value - tf1k.Value > -HpfShapeMinDropBelowMidDb;

        if (tf70to150 is not null && tf500to750 is not null)
        {
            // OR-ed in, so either comparison alone can mark the shape absent: a 5 dB drop at
            // 80–100 Hz but only a 2 dB drop from 500–750 Hz down to 70–150 Hz still yields
            // noHpfShape = true.
            noHpfShape |= tf70to150.Value - tf500to750.Value > -HpfShapeMinDropBelowMidDb;
        }

        // This detail includes the shape flags and goes only into the user warnings;
        // Result.TechnicalDetail is rebuilt inside Build without tf70_150 or the flags.
        var detail = BuildTechnicalDetail(
            input,
            tf80,
            mid100,
            tf1k,
            tf70to150,
            midBandsFlat,
            noHpfShape);

        // A spectrum verdict outranks the TF heuristic, and a supplied reason replaces the default
        // text.
        if (input.SpectrumVerdict == RefMicSpectrumAnalyzer.RefMicSpectrumVerdict.RefFilteredLikely)
        {
            return Build(
                RefPathVerdict.PossibleFilteredRef,
                input.SpectrumVerdictReason ?? "REF and MIC share similar HPF roll-off; TF cancels filter",
                input,
                tf80,
                mid100,
                tf1k,
                UserFacingErrorAdvisor.BuildReferenceMayBeFiltered(detail));
        }

        // Both of these spectrum verdicts map to a dry REF.
        if (input.SpectrumVerdict is RefMicSpectrumAnalyzer.RefMicSpectrumVerdict.RefDryMicFilteredTfRollOff
            or RefMicSpectrumAnalyzer.RefMicSpectrumVerdict.HpfNotInMicPath)
        {
            return Build(
                RefPathVerdict.DryRefLikely,
                input.SpectrumVerdictReason ?? "REF/MIC spectrum indicates dry REF path",
                input,
                tf80,
                mid100,
                tf1k);
        }

        // Flat mid bands together with no low-frequency drop mean the TF shows none of the
        // expected roll-off; either condition alone falls through to dry.
        if (midBandsFlat && noHpfShape)
        {
            return Build(
                RefPathVerdict.PossibleFilteredRef,
                "TF flat through expected HPF region; REF may not be dry",
                input,
                tf80,
                mid100,
                tf1k,
                UserFacingErrorAdvisor.BuildReferenceMayBeFiltered(detail));
        }

        // Reached when no spectrum verdict applied and the TF heuristic found a band-dependent
        // shape or uneven mid bands.
        return Build(
            RefPathVerdict.DryRefLikely,
            "TF shows band-dependent shape or mid/HPF bands differ",
            input,
            tf80,
            mid100,
            tf1k);
    }

    /// <summary>
    /// Always produces four lines, plus a fifth note when HasSeparateRefMicSpectra is false. The
    /// medians come from the result, so they print as "nan" after an early exit.
    /// </summary>
    public static IReadOnlyList<string> BuildLogLines(Input input, Result result, int runId)
    {
        var lines = new List<string>
        {
            $"[REF-PATH] runId={runId} mode={input.SmartMeasureMode?.ToString() ?? "—"} routing=\"{EscapeLog(input.RoutingText)}\"",
            $"[REF-PATH] delayMs={FormatNullable(input.DelayMs, "0.###")} corr={FormatNullable(input.Correlation, "0.###")} " +
            $"refGen={FormatNullable(input.RefGenCorr, "0.###")} micGen={FormatNullable(input.MicGenCorr, "0.###")} " +
            $"refMicAtDelay={FormatNullable(input.RefMicCorrAtDelay, "0.###")}",
            $"[REF-PATH] tfMedian80_150={FormatNullable(result.TfMedianDb80To150, "0.###")} " +
            $"tfMedian100_1000={FormatNullable(result.TfMedianDb100To1000, "0.###")} " +
            $"tfMedian1k_8k={FormatNullable(result.TfMedianDb1kTo8k, "0.###")}",
            $"[REF-PATH] verdict={FormatVerdict(result.Verdict)} reason=\"{EscapeLog(result.Reason)}\"",
        };

        if (!input.HasSeparateRefMicSpectra)
        {
            lines.Add("[REF-PATH] note=separate REF/MIC spectra unavailable");
        }

        return lines;
    }

    /// <summary>
    /// Every Analyze exit goes through here, so the result detail always carries the base fields;
    /// the warning stays null unless one is passed.
    /// </summary>
    private static Result Build(
        RefPathVerdict verdict,
        string reason,
        Input input,
        double? tf80_150,
        double? tf100_1000,
        double? tf1k_8k,
        UserFacingError? warning = null)
        => new(
            verdict,
            reason,
            BuildTechnicalDetail(input, tf80_150, tf100_1000, tf1k_8k),
            warning,
            tf80_150,
            tf100_1000,
            tf1k_8k);

    /// <summary>
    /// Optional parts are appended only when they have values, and the spectrum band fields are
    /// appended only when SpectrumBands is present, with the verdict tag nested under that same
    /// condition.
    /// </summary>
    private static string BuildTechnicalDetail(
        Input input,
        double? tf80_150,
        double? tf100_1000,
        double? tf1k_8k,
        double? tf70_150 = null,
        bool? midBandsFlat = null,
        bool? noHpfShape = null)
    {
        // Tri-state rendering, where null prints as "—" and is kept apart from false.
        var fp = input.FingerprintMatch == true ? "true" : input.FingerprintMatch == false ? "false" : "—";
        var detail =
            $"mode={input.SmartMeasureMode} checkIo={input.CheckIoState} delayTrusted={input.DelayTrusted.ToString().ToLowerInvariant()} " +
            $"routing=\"{input.RoutingText ?? "—"}\" fingerprintMatch={fp} " +
            $"tfMedian80_150={FormatNullable(tf80_150, "0.###")} tfMedian100_1000={FormatNullable(tf100_1000, "0.###")} " +
            $"tfMedian1k_8k={FormatNullable(tf1k_8k, "0.###")} tfMedian70_150={FormatNullable(tf70_150, "0.###")} " +
            $"refGen={FormatNullable(input.RefGenCorr, "0.###")} micGen={FormatNullable(input.MicGenCorr, "0.###")} " +
            $"refMicAtDelay={FormatNullable(input.RefMicCorrAtDelay, "0.###")}";

        if (midBandsFlat.HasValue)
        {
            detail += $" midBandsFlat={midBandsFlat.Value.ToString().ToLowerInvariant()}";
        }

        if (noHpfShape.HasValue)
        {
            detail += $" noHpfShape={noHpfShape.Value.ToString().ToLowerInvariant()}";
        }

        if (input.SpectrumBands is { } bands)
        {
            detail += $" refLowBandDb={FormatNullable(bands.RefLowBandDb, "0.###")} " +
                      $"micLowBandDb={FormatNullable(bands.MicLowBandDb, "0.###")} " +
                      $"tfLowBandDb={FormatNullable(bands.TfLowBandDb, "0.###")}";
            if (input.SpectrumVerdict is { } verdict)
            {
                detail += $" verdict={RefMicSpectrumAnalyzer.FormatVerdictTag(verdict)}";
            }
        }

        return detail;
    }

    /// <summary>
    /// NotApplicable and any other unlisted value both map to "not_applicable".
    /// </summary>
    private static string FormatVerdict(RefPathVerdict verdict)
        => verdict switch
        {
            RefPathVerdict.PossibleFilteredRef => "possible_filtered_ref",
            RefPathVerdict.DryRefLikely => "dry_ref_likely",
            RefPathVerdict.Unknown => "unknown",
            _ => "not_applicable",
        };

    /// <summary>
    /// Null, NaN and infinities all print as "nan". Invariant culture fixes the decimal point, and
    /// "0.###" keeps at most three decimals, so -2.34567 becomes "-2.346".
    /// </summary>
    private static string FormatNullable(double? value, string format)
        => value is { } v && double.IsFinite(v)
            ? v.ToString(format, CultureInfo.InvariantCulture)
            : "nan";

    /// <summary>
    /// Backslashes become slashes and double quotes become single quotes so that a value cannot end
    /// its quoted log field early; null or empty gives an empty string.
    /// </summary>
    private static string EscapeLog(string? value)
        => string.IsNullOrEmpty(value)
            ? string.Empty
            : value.Replace('\\', '/').Replace('"', '\'');
}
