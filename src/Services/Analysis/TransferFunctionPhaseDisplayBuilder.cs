/*
 * Turns raw transfer-function phase samples into a chart-ready phase curve in degrees, along with
 * an axis title and a status line. Build checks the input and falls back to raw mode unless a
 * finite inserted delay exists. It then samples the phase onto the display grid and removes the
 * delay slope, unless the phase is already flat. After that it applies polarity or zero anchoring,
 * octave smoothing, the negative-polarity preference and sub-band masking, in that order. All
 * members are static and keep no state; the two label helpers convert between chart labels and
 * modes.
 */
using System.Globalization;
using MineLix.Models;

namespace MineLix.Services.Analysis;

/// <summary>
/// TF phase chart — raw (matched), delay-comp (inserted delay removal), or zero-ref.
/// </summary>
public static class TransferFunctionPhaseDisplayBuilder
{
    public const string TfRawAxisTitle = "Phase (TF raw)";
    public const string TfDelayCompAxisTitle = "Phase (TF delay-comp)";
    public const string TfZeroRefAxisTitle = "Phase (TF zero-ref)";
    public const string DiagnosticDelayNotInserted = "TF phase raw — delay not inserted";
    public const string DiagnosticFilterActive =
        "DSP filter active: phase rotation remains; delay slope removed in passband.";

    /// <summary>
    /// Matching is exact and case-sensitive, so null, "Raw" and any unrecognised label all fall
    /// through to Raw.
    /// </summary>
    public static TfPhaseDisplayMode ParseDisplayMode(string? label) =>
        label switch
        {
            "Delay-Comp" => TfPhaseDisplayMode.DelayCompensated,
            "Zero-Ref" => TfPhaseDisplayMode.ZeroReference,
            _ => TfPhaseDisplayMode.Raw,
        };

    /// <summary>
    /// Inverse of ParseDisplayMode: each label returned here parses back to the same mode.
    /// </summary>
    public static string FormatDisplayModeLabel(TfPhaseDisplayMode mode) =>
        mode switch
        {
            TfPhaseDisplayMode.DelayCompensated => "Delay-Comp",
            TfPhaseDisplayMode.ZeroReference => "Zero-Ref",
            _ => "Raw",
        };

    public static BuildResult Build(BuildInput input)
    {
        // Only the raw phase and raw frequency counts must match; a display grid of a different
        // length is fine because phase is resampled onto it.
        if (input.DisplayFrequenciesHz.Count == 0 ||
            input.RawPhaseRadians.Count == 0 ||
            input.RawPhaseRadians.Count != input.RawFrequenciesHz.Count)
        {
            return Empty(input.PhaseSource);
        }

        // Computed before any sampling, so a missing or non-finite delay forces Raw whatever mode
        // the caller asked for.
        var effectiveMode = ResolveEffectiveMode(input);
        var phaseRad = PhaseDisplayPipeline.SamplePhaseAtDisplayFrequencies(
            input.RawFrequenciesHz,
            input.RawPhaseRadians,
            input.DisplayFrequenciesHz);

        // Filter shape is only detected when magnitudes line up with the raw grid; otherwise both
        // flags are false, which later keeps the filter note out of the diagnostic.
        var filter = input.MagnitudeDb is { Count: > 0 } mags
            && mags.Count == input.RawFrequenciesHz.Count
                ? DspFilterShapeDetector.Analyze(input.RawFrequenciesHz, mags)
                : new DspFilterShapeDetector.Result(false, false, double.NaN, double.NaN, double.NaN);

        var subModeFull = PhaseDisplaySubModePolicy.Analyze(
            input.RawFrequenciesHz,
            input.MagnitudeDb,
            input.SelectedRegion);
        // Sub-band handling needs both the caller's opt-in and the policy recognising a sub
        // region.
        var subMode = input.RestrictPhaseDisplayToSubBand && subModeFull.IsSubMode
            ? subModeFull
            : PhaseDisplaySubModePolicy.Context.NotSub;
        if (subMode.IsSubMode)
            PhaseDisplaySubModePolicy.LogSubModeHeader(subMode);

        // ResolveEffectiveMode already returns Raw without a finite inserted delay, so this is
        // true exactly when the effective mode is delay-comp or zero-ref.
        var applyDelay = (effectiveMode is TfPhaseDisplayMode.DelayCompensated
                or TfPhaseDisplayMode.ZeroReference)
            && input.IsDelayInserted
            && double.IsFinite(input.CurrentDelaySettingMs);

        // NaN here flows into DelayMsUsed, marking that no delay was used.
        var delayMs = applyDelay ? input.CurrentDelaySettingMs : double.NaN;
        var skippedPostAlignmentComp = false;
        PhaseDelayCompensationSignResolver.EvaluationBand? evalBand = null;

        double[] chartPhaseDeg;
        if (applyDelay)
        {
            // Radians to degrees, wrapped into ±180; for example π rad becomes 180°.
            var rawUnwrappedDeg = phaseRad.Select(r =>
                    PhaseDisplayNormalizer.WrapTo180Degrees(r * (180.0 / Math.PI)))
                .ToArray();

            // Delay subtraction and the flatness test work on this unwrapped copy, because a
            // linear delay ramp cannot be removed from wrapped phase.
            var unwrappedForAlignment = PhaseDelayCompensationSignResolver.UnwrapPhaseDegreesForEvaluation(
                input.DisplayFrequenciesHz,
                rawUnwrappedDeg);

            // 250 and 8000 Hz are the band limits handed to the resolver, together with the
            // selected region and the high-pass flag.
            evalBand = PhaseDelayCompensationSignResolver.ResolveEvaluationBand(
                input.SelectedRegion,
                filter.HpfLike,
                250,
                8000);

            // Already alignment-flat — do not apply a second full-grid subtract (roll + bulk delay).
            if (PhaseDisplayPostAlignmentDetector.IsAlreadyAlignmentFlat(
                    input.DisplayFrequenciesHz,
                    unwrappedForAlignment,
                    delayMs,
                    evalBand,
                    0.12,
                    12))
            {
                // The chart keeps the wrapped phase, and DelayCompensationApplied later reports
                // false even though a delay was in effect.
                skippedPostAlignmentComp = true;
                chartPhaseDeg = rawUnwrappedDeg;
            }
            else
            {
                // The sign is worked out from the original radian samples, the region and the
                // phase convention, not from the unwrapped degrees.
                var sign = PhaseDelayCompensationSignResolver.ResolveFromDisplayGrid(
                    input.DisplayFrequenciesHz,
                    phaseRad,
                    delayMs,
                    input.SelectedRegion,
                    filter.HpfLike,
                    input.PhaseConvention);

                // The result can leave ±180 after the ramp is subtracted; the later branches wrap
                // or normalise it again.
                chartPhaseDeg = PhaseDelayCompensationHelper.ApplyDelayCompensationDegrees(
                        input.DisplayFrequenciesHz,
                        unwrappedForAlignment,
                        delayMs,
                        sign.Convention)
                    .PhaseDegrees;
            }
        }
        else
        {
            // Raw mode only converts and wraps; no delay or polarity shaping takes place here.
            chartPhaseDeg = phaseRad.Select(r =>
                    PhaseDisplayNormalizer.WrapTo180Degrees(r * (180.0 / Math.PI)))
                .ToArray();
        }

        var zeroAnchorApplied = false;
        // Negative measured polarity takes priority over the flat-phase anchor path below.
        if (applyDelay && input.MeasuredPolarity == MeasuredPolarityKind.Negative)
        {
            if (effectiveMode == TfPhaseDisplayMode.ZeroReference)
            {
                // The normaliser is given Negative explicitly, and zeroAnchorApplied is set true
                // without checking whether normalisation took place.
                var polarity = PhaseDisplayPolarityNormalizer.Apply(new PhaseDisplayPolarityNormalizer.Input(
                    input.DisplayFrequenciesHz,
                    chartPhaseDeg,
                    MeasuredPolarityKind.Negative,
                    input.MagnitudeCoherenceGamma2,
                    SmoothingHalfWidthOct: 0,
                    ApplyPolarityNormalization: true,
                    SubMode: subMode));
                chartPhaseDeg = polarity.DisplayPhaseDegrees;
                zeroAnchorApplied = true;
            }
            else
            {
                // Delay-comp with negative polarity: each finite point is wrapped and then shown
                // in its −180 form; NaN points are left as gaps.
                for (var i = 0; i < chartPhaseDeg.Length; i++)
                {
                    if (double.IsFinite(chartPhaseDeg[i]))
                    {
                        chartPhaseDeg[i] = PhaseDisplayPolarityNormalizer.PreferNegative180Chart(
                            PhaseDisplayNormalizer.WrapTo180Degrees(chartPhaseDeg[i]));
                    }
                }
            }
        }
        else if (applyDelay && skippedPostAlignmentComp
            && effectiveMode == TfPhaseDisplayMode.ZeroReference && evalBand is not null)
        {
            // A flat curve in zero-ref mode is anchored within the evaluation band, using at least
            // 4 points, and the helper reports whether it anchored.
            var anchored = PhaseZeroAnchorHelper.ApplyDisplayZeroAnchor(new PhaseZeroAnchorHelper.Input(
                input.DisplayFrequenciesHz,
                chartPhaseDeg,
                input.SelectedRegion,
                evalBand.LowHz,
                evalBand.HighHz,
                MinAnchorPoints: 4,
                WrapToPrincipalRange: true));
            chartPhaseDeg = anchored.DisplayPhaseDegrees;
            zeroAnchorApplied = anchored.AnchorApplied;
        }
        else if (applyDelay && !skippedPostAlignmentComp)
        {
            // The normalizer shifts the band centre onto the polarity target only in zero-ref mode;
            // in delay-comp mode it only folds the curve near the target.
            var polarity = PhaseDisplayPolarityNormalizer.Apply(new PhaseDisplayPolarityNormalizer.Input(
                input.DisplayFrequenciesHz,
                chartPhaseDeg,
                input.MeasuredPolarity,
                input.MagnitudeCoherenceGamma2,
                SmoothingHalfWidthOct: 0,
                ApplyPolarityNormalization: effectiveMode == TfPhaseDisplayMode.ZeroReference,
                SubMode: subMode));
            chartPhaseDeg = polarity.DisplayPhaseDegrees;
            zeroAnchorApplied = polarity.NormalizationApplied;
        }
        else
        {
            // Reached for raw mode and for delay-comp when compensation was skipped; only finite
            // values are rewrapped.
            for (var i = 0; i < chartPhaseDeg.Length; i++)
            {
                if (double.IsFinite(chartPhaseDeg[i]))
                    chartPhaseDeg[i] = PhaseDisplayNormalizer.WrapTo180Degrees(chartPhaseDeg[i]);
            }
        }

        // Smoothing runs only for a positive half-width; the magnitudes serve as weights for the
        // complex-domain averaging.
        if (input.SmoothingHalfWidthOct > 0)
        {
            var magDb = ResolveMagnitudeDbAtDisplayFrequencies(input);
            chartPhaseDeg = OctaveSmoothingHelper.SmoothComplexTfPhaseDegrees(
                input.DisplayFrequenciesHz,
                magDb,
                chartPhaseDeg,
                input.SmoothingHalfWidthOct);
        }

        // Runs in every mode after smoothing, because smoothing can move values away from the −180
        // form chosen earlier.
        if (input.MeasuredPolarity == MeasuredPolarityKind.Negative)
        {
            for (var i = 0; i < chartPhaseDeg.Length; i++)
            {
                if (double.IsFinite(chartPhaseDeg[i]))
                {
                    chartPhaseDeg[i] = PhaseDisplayPolarityNormalizer.PreferNegative180Chart(chartPhaseDeg[i]);
                }
            }
        }

        // Masking comes last, so no earlier step fills in points outside the valid sub band.
        if (subMode.IsSubMode)
        {
            chartPhaseDeg = PhaseDisplaySubModePolicy.MaskOutsideValidBand(
                input.DisplayFrequenciesHz,
                chartPhaseDeg,
                subMode);
        }

        var phaseOut = chartPhaseDeg;
        // Zero-ref without an applied anchor gets the delay-comp title.
        var axisTitle = ResolveAxisTitle(effectiveMode, zeroAnchorApplied, subMode);
        var diagnostic = BuildDiagnostic(
            input,
            effectiveMode,
            applyDelay,
            delayMs,
            filter.HpfLike || filter.LpfLike,
            subMode,
            skippedPostAlignmentComp);

        // The display frequencies are copied into a new array; DelayMsUsed still holds the delay
        // when compensation was skipped.
        return new BuildResult(
            input.DisplayFrequenciesHz.ToArray(),
            phaseOut,
            axisTitle,
            diagnostic,
            PhaseAvailable: true,
            DelayCompensationApplied: applyDelay && !skippedPostAlignmentComp,
            ZeroAnchorApplied: zeroAnchorApplied,
            DelayMsUsed: delayMs,
            ModeApplied: effectiveMode,
            PhaseSource: input.PhaseSource);
    }

    /// <summary>
    /// Raw is returned when no delay is inserted or its value is NaN or infinite; otherwise the
    /// caller's mode stands.
    /// </summary>
    private static TfPhaseDisplayMode ResolveEffectiveMode(BuildInput input)
    {
        if (!input.IsDelayInserted || !double.IsFinite(input.CurrentDelaySettingMs))
            return TfPhaseDisplayMode.Raw;

        return input.DisplayMode;
    }

    /// <summary>
    /// Resolves magnitudes for smoothing. When they already match the display grid, a copy is
    /// returned. When they match the raw grid, they are resampled linearly on a log axis. Missing
    /// or otherwise mismatched magnitudes yield an all-zero array of display length.
    /// </summary>
    private static double[] ResolveMagnitudeDbAtDisplayFrequencies(BuildInput input)
    {
        var n = input.DisplayFrequenciesHz.Count;
        if (n == 0)
            return Array.Empty<double>();

        var mags = input.MagnitudeDb;
        if (mags is not { Count: > 0 })
            return new double[n];

        if (mags.Count == n)
            return mags is double[] magArray ? (double[])magArray.Clone() : mags.ToArray();

        if (mags.Count == input.RawFrequenciesHz.Count)
        {
            return SpectrumPlotDisplayPipeline.ResampleLinearLogMagnitude(
                input.RawFrequenciesHz,
                mags,
                input.DisplayFrequenciesHz);
        }

        return new double[n];
    }

    /// <summary>
    /// Sub-mode titles share the same mode rules as the regular titles but name a fixed 30–120 Hz
    /// band.
    /// </summary>
    private static string ResolveAxisTitle(
        TfPhaseDisplayMode mode,
        bool zeroAnchorApplied,
        PhaseDisplaySubModePolicy.Context subMode)
    {
        if (subMode.IsSubMode)
        {
            return mode switch
            {
                TfPhaseDisplayMode.DelayCompensated => "Phase (TF delay-comp · SUB 30–120 Hz)",
                TfPhaseDisplayMode.ZeroReference when zeroAnchorApplied =>
                    "Phase (TF zero-ref · SUB 30–120 Hz)",
                TfPhaseDisplayMode.ZeroReference => "Phase (TF delay-comp · SUB 30–120 Hz)",
                _ => "Phase (TF raw · SUB 30–120 Hz)",
            };
        }

        return mode switch
        {
            TfPhaseDisplayMode.DelayCompensated => TfDelayCompAxisTitle,
            TfPhaseDisplayMode.ZeroReference when zeroAnchorApplied => TfZeroRefAxisTitle,
            TfPhaseDisplayMode.ZeroReference => TfDelayCompAxisTitle,
            _ => TfRawAxisTitle,
        };
    }

    /// <summary>
    /// Joins segments with " · " in this order: convention, magnitude, the delay or raw note, the
    /// filter note, then the sub-band boundary note.
    /// </summary>
    private static string BuildDiagnostic(
        BuildInput input,
        TfPhaseDisplayMode mode,
        bool applyDelay,
        double delayMs,
        bool filterActive,
        PhaseDisplaySubModePolicy.Context subMode,
        bool skippedPostAlignmentComp = false)
    {
        var conventionLine = PhaseDisplayConventionPolicy.FormatStatusLine(input.PhaseConvention);
        // The magnitude status line is always formatted with true.
        var magnitudeLine = SweepMagnitudeInvariantPolicy.FormatStatusLine(true);
        var boundaryLine = subMode.IsSubMode
            ? "Phase unavailable outside SUB band"
            : string.Empty;

        if (!applyDelay)
        {
            // When no delay is applied, only the raw-phase notice follows the convention and
            // magnitude lines.
            var raw = $"{conventionLine} · {magnitudeLine} · {DiagnosticDelayNotInserted}";
            return string.IsNullOrEmpty(boundaryLine)
                ? raw
                : $"{raw} · {boundaryLine}";
        }

        // Invariant culture, at most two decimals: 3.456 ms reads "3.46" and 5 ms reads "5".
        var delayLabel = delayMs.ToString("0.##", CultureInfo.InvariantCulture);
        var postAlignNote = skippedPostAlignmentComp
            ? " · TF phase already alignment-flat; bulk delay ramp not re-applied"
            : string.Empty;
        var core = mode == TfPhaseDisplayMode.ZeroReference
            ? $"TF phase zero-ref uses inserted delay: {delayLabel} ms{postAlignNote}"
            : $"TF phase uses inserted delay: {delayLabel} ms{postAlignNote}";

        if (filterActive)
            core = $"{core} · {DiagnosticFilterActive}";

        core = $"{conventionLine} · {magnitudeLine} · {core}";
        return string.IsNullOrEmpty(boundaryLine) ? core : $"{core} · {boundaryLine}";
    }

    /// <summary>
    /// Returned only when Build's input checks fail; it reports no phase, the raw mode and a NaN
    /// delay.
    /// </summary>
    private static BuildResult Empty(string phaseSource) =>
        new(
            Array.Empty<double>(),
            Array.Empty<double>(),
            TfRawAxisTitle,
            DiagnosticDelayNotInserted,
            PhaseAvailable: false,
            DelayCompensationApplied: false,
            ZeroAnchorApplied: false,
            DelayMsUsed: double.NaN,
            ModeApplied: TfPhaseDisplayMode.Raw,
            PhaseSource: phaseSource);

    /// <summary>
    /// RawPhaseRadians must be index-aligned with RawFrequenciesHz. MagnitudeDb may be aligned with
    /// either the raw grid or the display grid.
    /// </summary>
    public sealed record BuildInput(
        IReadOnlyList<double> DisplayFrequenciesHz,
        IReadOnlyList<double> RawPhaseRadians,
        IReadOnlyList<double> RawFrequenciesHz,
        IReadOnlyList<double>? MagnitudeDb,
        double CurrentDelaySettingMs,
        bool IsDelayInserted,
        TfPhaseDisplayMode DisplayMode,
        double SmoothingHalfWidthOct,
        PhaseRegionBounds SelectedRegion,
        string PhaseSource,
        PhaseDisplayConvention PhaseConvention = PhaseDisplayConvention.SmaartCompatible,
        MeasuredPolarityKind MeasuredPolarity = MeasuredPolarityKind.Unknown,
        IReadOnlyList<double>? MagnitudeCoherenceGamma2 = null,
        bool RestrictPhaseDisplayToSubBand = false);

    /// <summary>
    /// ChartPhaseDegrees is index-aligned with ChartFrequenciesHz and may contain NaN where points
    /// are masked.
    /// </summary>
    public sealed record BuildResult(
        double[] ChartFrequenciesHz,
        double[] ChartPhaseDegrees,
        string AxisTitle,
        string DiagnosticLine,
        bool PhaseAvailable,
        bool DelayCompensationApplied,
        bool ZeroAnchorApplied,
        double DelayMsUsed,
        TfPhaseDisplayMode ModeApplied,
        string PhaseSource);
}
