using MineLix.Models;
using MineLix.Services.Diagnostics;
using MineLix.Services.Ui;

namespace MineLix.Services.Measurement;

public static class SmartMeasureResolver
{
    /// <summary>
    /// Loopback needs both REF↔generated and MIC↔generated at this strength. The MIC threshold also
    /// sets the ceiling for acoustic detection: a MIC correlation that reaches it is never
    /// classified as acoustic.
    /// </summary>
    private const double LoopbackRefGenMin = 0.90;
    private const double LoopbackMicGenMin = 0.90;
    /// <summary>
    /// Aligned REF↔MIC correlation a loopback must reach. It is set near 1 because a cable path
    /// should copy the signal almost exactly; DSP-path checks treat anything below it as a sign of
    /// processing.
    /// </summary>
    private const double LoopbackBestDelayCorrMin = 0.995;
    /// <summary>
    /// Largest |best delay| still counted as a direct cable. The DSP early-delay rule uses the
    /// range above it, up to 5 ms.
    /// </summary>
    private const double LoopbackMaxDelayMs = 0.5;
    /// <summary>
    /// Threshold for the raw (unaligned) REF↔MIC correlation. A value that passes it counts as
    /// strong TF evidence, and one that fails it is reported as "low due to DSP/filtering".
    /// </summary>
    private const double DspRawRefMicLowThreshold = 0.2;

    /// <summary>
    /// Minimum |best delay| (ms) at which a non-loopback capture is classified as an acoustic
    /// speaker/mic path. Smaller delays from DSP processing are not treated as acoustic.
    /// </summary>
    public const double AcousticAirPathMinDelayMs = 2.0;

    /// <summary>
    /// Public entry point, which always logs the classification. The defaults mean callers without
    /// readiness or context data get the plain, non-locked decision rules.
    /// </summary>
    public static SmartMeasureResolution Resolve(
        SweepTestMeasurementMode selectedProfile,
        SweepReferenceSourceKind refSource,
        SweepCorrelationDiagnostics? diagnostics,
        bool acousticReadinessReady = false,
        SmartMeasureResolveContext? context = null)
    {
        return Resolve(selectedProfile, refSource, diagnostics, acousticReadinessReady, context, logClassification: true);
    }

    /// <param name="logClassification">False when a caller merges engine results under new context (avoids duplicate logs).</param>
    internal static SmartMeasureResolution Resolve(
        SweepTestMeasurementMode selectedProfile,
        SweepReferenceSourceKind refSource,
        SweepCorrelationDiagnostics? diagnostics,
        bool acousticReadinessReady,
        SmartMeasureResolveContext? context,
        bool logClassification)
    {
        // A null context becomes Empty, so no flag from the context is ever read off a null
        // reference further down.
        var ctx = context ?? SmartMeasureResolveContext.Empty;
        SmartMeasureResolution resolution;
        if (selectedProfile == SweepTestMeasurementMode.SmartAuto)
            resolution = ResolveAuto(refSource, diagnostics, acousticReadinessReady, ctx);
        else
            resolution = ResolveExplicitProfile(selectedProfile, refSource, diagnostics, ctx);

        // Logging happens after resolution, so the log shows the final result, including any
        // redirect or invalid outcome.
        if (logClassification)
            SmartMeasureDiagnostics.LogClassification(selectedProfile, ctx, diagnostics, resolution, null);

        return resolution;
    }

    /// <summary>
    /// Keeps the user's chosen profile unless routing is invalid or a DSP profile is clearly
    /// looking at an acoustic path. Invalid routing is checked first, so a failed or
    /// channel-swapped capture never reaches the profile switch.
    /// </summary>
    private static SmartMeasureResolution ResolveExplicitProfile(
        SweepTestMeasurementMode selectedProfile,
        SweepReferenceSourceKind refSource,
        SweepCorrelationDiagnostics? diagnostics,
        SmartMeasureResolveContext context)
    {
        if (TryBuildInvalidRouting(selectedProfile, refSource, diagnostics, out var invalidReason) is { } invalid)
            return invalid;

        // Redirect case: an ExternalTfDsp run whose capture has air delay and a non-loopback MIC
        // is analysed as acoustic. This keeps it away from the DSP-path gate.
        if (selectedProfile == SweepTestMeasurementMode.ExternalTfDsp
            && diagnostics is { Success: true } extDiag
            && LooksLikeAcousticMicPath(extDiag))
        {
            var blocked = new SmartMeasureResolution
            {
                SelectedProfile = selectedProfile,
                DetectedKind = SmartMeasureDetectedKind.AcousticMic,
                FinalAnalysisMode = SweepTestMeasurementMode.NormalRoomMic,
                RunIntent = MeasureRunIntent.AcousticMeasurement,
                DetectedLabel = FormatDetectedLabel(SmartMeasureDetectedKind.AcousticMic),
                OverrideReason = "Acoustic speaker/mic path detected (air delay + non-cable MIC) — using Acoustic TF, not DSP 0.70 gate."
            };
            LogResolution(extDiag, blocked);
            return blocked;
        }

        // Unlike the redirect above, these results are not passed to LogResolution. Profiles other
        // than the two named ones, including NormalRoomMic, all resolve to acoustic.
        return selectedProfile switch
        {
            SweepTestMeasurementMode.ElectricalLoopback => new SmartMeasureResolution
            {
                SelectedProfile = selectedProfile,
                DetectedKind = SmartMeasureDetectedKind.ElectricalLoopback,
                FinalAnalysisMode = SweepTestMeasurementMode.ElectricalLoopback,
                RunIntent = MeasureRunIntent.ElectricalLoopbackValidation,
                DetectedLabel = FormatDetectedLabel(SmartMeasureDetectedKind.ElectricalLoopback),
                OverrideReason = null
            },
            SweepTestMeasurementMode.ExternalTfDsp => new SmartMeasureResolution
            {
                SelectedProfile = selectedProfile,
                DetectedKind = SmartMeasureDetectedKind.DspExternalTf,
                FinalAnalysisMode = SweepTestMeasurementMode.ExternalTfDsp,
                RunIntent = MeasureRunIntent.DspPathValidation,
                DetectedLabel = FormatDetectedLabel(SmartMeasureDetectedKind.DspExternalTf),
                OverrideReason = refSource != SweepReferenceSourceKind.ExternalInputChannel
                    ? "Profile requires External REF (Input 1 loopback + Input 2 mic/DSP path)."
                    : null
            },
            _ => new SmartMeasureResolution
            {
                SelectedProfile = selectedProfile,
                DetectedKind = SmartMeasureDetectedKind.AcousticMic,
                FinalAnalysisMode = SweepTestMeasurementMode.NormalRoomMic,
                RunIntent = MeasureRunIntent.AcousticMeasurement,
                DetectedLabel = FormatDetectedLabel(SmartMeasureDetectedKind.AcousticMic),
                OverrideReason = null
            }
        };
    }

    /// <summary>
    /// SmartAuto decision chain. The first test that matches decides the result, so the order
    /// matters: loopback is tested before acoustic, and acoustic before DSP. If the loopback test
    /// moved later, a clean cable capture with a mid-range delay check could be misread.
    /// </summary>
    private static SmartMeasureResolution ResolveAuto(
        SweepReferenceSourceKind refSource,
        SweepCorrelationDiagnostics? diagnostics,
        bool acousticReadinessReady,
        SmartMeasureResolveContext context)
    {
        // Readiness shortcut. It applies only with acoustic readiness, an external REF and
        // successful diagnostics, and it runs before TryBuildInvalidRouting, so routing-gate
        // failures such as a channel swap are not reported from this branch.
        if (acousticReadinessReady && refSource == SweepReferenceSourceKind.ExternalInputChannel
            && diagnostics is { Success: true } readyDiag)
        {
            if (LooksLikeAcousticMicPath(readyDiag))
            {
                var acoustic = new SmartMeasureResolution
                {
                    SelectedProfile = SweepTestMeasurementMode.SmartAuto,
                    DetectedKind = SmartMeasureDetectedKind.AcousticMic,
                    FinalAnalysisMode = SweepTestMeasurementMode.NormalRoomMic,
                    RunIntent = MeasureRunIntent.AcousticMeasurement,
                    DetectedLabel = FormatDetectedLabel(SmartMeasureDetectedKind.AcousticMic),
                    OverrideReason = BuildAcousticAutoReason(readyDiag)
                };
                LogResolution(readyDiag, acoustic);
                return acoustic;
            }

            // The out reason is discarded; the resolution already carries it in OverrideReason.
            // TryBuildExternalTfResolution has logged it already, so it is not logged again here.
            if (TryBuildExternalTfResolution(readyDiag, context, out var extResolution, out _))
                return extResolution!;

            // Neither acoustic nor DSP evidence was found while ready, so the run falls back to
            // acoustic with a fixed explanation rather than a computed one.
            var fallback = new SmartMeasureResolution
            {
                SelectedProfile = SweepTestMeasurementMode.SmartAuto,
                DetectedKind = SmartMeasureDetectedKind.AcousticMic,
                FinalAnalysisMode = SweepTestMeasurementMode.NormalRoomMic,
                RunIntent = MeasureRunIntent.AcousticMeasurement,
                DetectedLabel = FormatDetectedLabel(SmartMeasureDetectedKind.AcousticMic),
                OverrideReason = "Validation complete — main Measure uses Acoustic Mic Measurement (captured REF TF, H1 absolute dB)."
            };
            LogResolution(readyDiag, fallback);
            return fallback;
        }

        // For SmartAuto this returns null unless diagnostics are missing or unsuccessful, a
        // channel swap is flagged, or the acoustic-context preconditions fail.
        if (TryBuildInvalidRouting(SweepTestMeasurementMode.SmartAuto, refSource, diagnostics, out var invalidReason)
            is { } invalid)
            return invalid;

        // The null-forgiving operator holds because TryBuildInvalidRouting returns an invalid
        // result whenever diagnostics is null.
        var diag = diagnostics!;

        if (LooksLikeElectricalLoopback(diag))
        {
            var loopback = new SmartMeasureResolution
            {
                SelectedProfile = SweepTestMeasurementMode.SmartAuto,
                DetectedKind = SmartMeasureDetectedKind.ElectricalLoopback,
                FinalAnalysisMode = SweepTestMeasurementMode.ElectricalLoopback,
                RunIntent = MeasureRunIntent.ElectricalLoopbackValidation,
                DetectedLabel = FormatDetectedLabel(SmartMeasureDetectedKind.ElectricalLoopback),
                OverrideReason = "REF and MIC both match generated sweep with high best-delay correlation and delay near 0 ms."
            };
            LogResolution(diag, loopback);
            return loopback;
        }

        if (LooksLikeAcousticMicPath(diag))
        {
            var acousticReady = new SmartMeasureResolution
            {
                SelectedProfile = SweepTestMeasurementMode.SmartAuto,
                DetectedKind = SmartMeasureDetectedKind.AcousticMic,
                FinalAnalysisMode = SweepTestMeasurementMode.NormalRoomMic,
                RunIntent = MeasureRunIntent.AcousticMeasurement,
                DetectedLabel = FormatDetectedLabel(SmartMeasureDetectedKind.AcousticMic),
                OverrideReason = BuildAcousticAutoReason(diag)
            };
            LogResolution(diag, acousticReady);
            return acousticReady;
        }

        // DSP classification needs REF on the external input. With any other REF source, a
        // DSP-looking capture drops to the acoustic fallback below.
        if (refSource == SweepReferenceSourceKind.ExternalInputChannel)
        {
            if (LooksLikeDspPath(diag) || ShouldLockExternalTf(diag, context))
            {
                var ext = BuildDspExternalTfResolution(diag, context);
                LogResolution(diag, ext);
                return ext;
            }
        }

        // Final fallback: anything not matched above is measured acoustically, and
        // BuildAcousticAutoReason explains why from the MIC↔generated value.
        var fallbackResolution = new SmartMeasureResolution
        {
            SelectedProfile = SweepTestMeasurementMode.SmartAuto,
            DetectedKind = SmartMeasureDetectedKind.AcousticMic,
            FinalAnalysisMode = SweepTestMeasurementMode.NormalRoomMic,
            RunIntent = MeasureRunIntent.AcousticMeasurement,
            DetectedLabel = FormatDetectedLabel(SmartMeasureDetectedKind.AcousticMic),
            OverrideReason = BuildAcousticAutoReason(diag)
        };
        LogResolution(diag, fallbackResolution);
        return fallbackResolution;
    }

    /// <summary>
    /// Accepts the DSP path when the context lock holds or the diagnostics look like DSP. On
    /// success it builds and logs the resolution; on failure both out values stay null.
    /// </summary>
    private static bool TryBuildExternalTfResolution(
        SweepCorrelationDiagnostics diag,
        SmartMeasureResolveContext context,
        out SmartMeasureResolution? resolution,
        out string? reason)
    {
        resolution = null;
        reason = null;
        if (!ShouldLockExternalTf(diag, context) && !LooksLikeDspPath(diag))
            return false;

        resolution = BuildDspExternalTfResolution(diag, context);
        reason = resolution.OverrideReason;
        LogResolution(diag, resolution);
        return true;
    }

    /// <summary>
    /// Builds the DSP resolution from BuildDspAutoReason and appends the inverted-REF marker when
    /// the fingerprint lock is active or strong inverted evidence exists. Both branches append the
    /// same marker, so the lock flag only skips the evidence check.
    /// </summary>
    private static SmartMeasureResolution BuildDspExternalTfResolution(
        SweepCorrelationDiagnostics diag,
        SmartMeasureResolveContext context)
    {
        var reason = BuildDspAutoReason(diag);
        if (context.CheckIoFingerprintLockActive)
        {
            reason = string.IsNullOrWhiteSpace(reason)
                ? "external_ref_valid_even_when_inverted"
                : reason + " external_ref_valid_even_when_inverted";
        }
        else if (HasStrongInvertedExternalTfEvidence(diag))
        {
            reason = string.IsNullOrWhiteSpace(reason)
                ? "external_ref_valid_even_when_inverted"
                : reason + " external_ref_valid_even_when_inverted";
        }

        return new SmartMeasureResolution
        {
            SelectedProfile = SweepTestMeasurementMode.SmartAuto,
            DetectedKind = SmartMeasureDetectedKind.DspExternalTf,
            FinalAnalysisMode = SweepTestMeasurementMode.ExternalTfDsp,
            RunIntent = MeasureRunIntent.DspPathValidation,
            DetectedLabel = FormatDetectedLabel(SmartMeasureDetectedKind.DspExternalTf),
            OverrideReason = reason
        };
    }

    /// <summary>
    /// External TF lock when context requests TF, provided the captured REF is still present
    /// and usable as an External measurement reference.
    /// </summary>
    private static bool ShouldLockExternalTf(
        SweepCorrelationDiagnostics diag,
        SmartMeasureResolveContext context)
    {
        // Without an explicit TF request the lock never applies, whatever the correlations show.
        if (!context.ExternalTfRequested)
            return false;

        if (!IsRefUsableForExternalTf(diag))
            return false;

        // With the fingerprint lock active, plain strong correlation is enough. Without the lock,
        // only inverted-polarity evidence can force the TF lock.
        if (context.CheckIoFingerprintLockActive && HasStrongExternalTfCorrelation(diag))
            return true;

        return HasStrongInvertedExternalTfEvidence(diag);
    }

    /// <summary>
    /// REF and MIC levels must both be acceptable, channels must not look swapped, and the
    /// reference must be captured rather than internal.
    /// </summary>
    private static bool IsRefUsableForExternalTf(SweepCorrelationDiagnostics diag) =>
        CapturedReferenceTfGateHelper.IsCapturedRefLevelOk(diag)
        && !diag.PossibleChannelSwap
        && !diag.IsInternalReference
        && CapturedReferenceTfGateHelper.IsCapturedMicLevelOk(diag);

    /// <summary>
    /// When REF tracks the generated sweep (≥0.70), REF↔MIC TF correlation is required. Otherwise a
    /// MIC↔generated value of 0.50 or more also counts. A missing MIC value is treated as 0.
    /// </summary>
    private static bool HasStrongExternalTfCorrelation(SweepCorrelationDiagnostics diag)
    {
        if (diag.RefVsGeneratedSweepCorrelation is { } refGen
            && AlignmentCorrelationSemantics.IsDelayStrengthPass(refGen, 0.7))
        {
            return HasStrongRefMicTfCorrelation(diag);
        }

        return HasStrongRefMicTfCorrelation(diag)
               || AlignmentCorrelationSemantics.IsDelayStrengthPass(diag.MicVsGeneratedSweepCorrelation ?? 0, 0.5);
    }

    /// <summary>
    /// Prefers the delay-aligned REF↔MIC value, with a low 0.15 bar. If that value is absent or
    /// fails, it falls back to the raw value against 0.2. If both are absent the result is false.
    /// </summary>
    private static bool HasStrongRefMicTfCorrelation(SweepCorrelationDiagnostics diag)
    {
        if (diag.RefVsMicCorrelationAfterBestDelay is { } after
            && AlignmentCorrelationSemantics.IsDelayStrengthPass(after, 0.15))
        {
            return true;
        }

        return diag.RefVsMicCorrelationRaw is { } raw
               && AlignmentCorrelationSemantics.IsDelayStrengthPass(raw, DspRawRefMicLowThreshold);
    }

    /// <summary>
    /// True when captured REF↔mic (after best delay / raw) correlates strongly — TF/IR path likely.
    /// Supports negative corr.
    /// </summary>
    private static bool HasStrongInvertedExternalTfEvidence(SweepCorrelationDiagnostics diag)
    {
        // Loopback captures are excluded first, so a clean cable with inverted polarity is never
        // reported as inverted-TF evidence.
        if (LooksLikeElectricalLoopback(diag))
            return false;

        if (!IsRefUsableForExternalTf(diag))
            return false;

        var micGen = diag.MicVsGeneratedSweepCorrelation ?? 0;
        var micPass = AlignmentCorrelationSemantics.IsDelayStrengthPass(micGen, 0.5);
        // "Inverted" means a negative MIC↔generated value that still passes the 0.5 strength test.
        // This relies on IsDelayStrengthPass accepting negative correlations.
        var micInverted = micGen < 0 && micPass;

        if (micInverted)
        {
            // With an inverted MIC but weak REF↔MIC correlation, evidence still holds if REF
            // matches the generated sweep at 0.70 or more. A missing REF value counts as 0.
            if (!HasStrongRefMicTfCorrelation(diag))
                return AlignmentCorrelationSemantics.IsDelayStrengthPass(diag.RefVsGeneratedSweepCorrelation ?? 0, 0.7);

            return true;
        }

        // Second pattern: the MIC does not match the generated sweep, but REF↔MIC correlation is
        // strong and REF matches the sweep.
        var missingMicDelayPair = !micPass && HasStrongRefMicTfCorrelation(diag);

        if (missingMicDelayPair
            && diag.RefVsGeneratedSweepCorrelation is { } refGen2
            && AlignmentCorrelationSemantics.IsDelayStrengthPass(refGen2, 0.7))
        {
            // Uses the aligned REF↔MIC value, then the raw one, then 0. A 0 is not negative, so in
            // that case only a negative MIC↔generated value can make the result true.
            var afterMic = diag.RefVsMicCorrelationAfterBestDelay
                ?? diag.RefVsMicCorrelationRaw
                ?? 0;
            return afterMic < 0 || micGen < 0;
        }

        return false;
    }

    /// <summary>
    /// Picks one of three texts. A MIC↔generated value below the 0.5 strength reads as room pickup;
    /// a passing negative value reads as inverted polarity; anything else gets the generic text. A
    /// missing MIC value is printed as 0.000.
    /// </summary>
    private static string BuildAcousticAutoReason(SweepCorrelationDiagnostics diag)
    {
        var mic = diag.MicVsGeneratedSweepCorrelation ?? 0;
        if (!AlignmentCorrelationSemantics.IsDelayStrengthPass(mic, 0.5))
        {
            return string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"MIC vs generated sweep low ({mic:0.000}) — acoustic pickup / room path (not electronic DSP loopback).");
        }

        if (mic < 0)
        {
            return string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"MIC vs generated inverted ({mic:0.000}) — DSP polarity inverted, not acoustic fallback.");
        }

        return "REF valid; routing consistent with acoustic mic measurement.";
    }

    /// <summary>
    /// Without diagnostics only the label and final mode are logged. Otherwise each missing
    /// correlation or delay prints as "—" so the line keeps its fixed field order.
    /// </summary>
    private static void LogResolution(SweepCorrelationDiagnostics? diagnostics, SmartMeasureResolution resolution)
    {
        if (diagnostics is null)
        {
            DiagnosticLog.MeasureGate(
                $"SmartMeasure → {resolution.DetectedLabel} ({resolution.FinalAnalysisMode})");
            return;
        }

        DiagnosticLog.MeasureGate(
            $"SmartMeasure → {resolution.DetectedLabel} " +
            $"final={resolution.FinalAnalysisMode} " +
            $"ref↔gen={diagnostics.RefVsGeneratedSweepCorrelation?.ToString("0.000") ?? "—"} " +
            $"mic↔gen={diagnostics.MicVsGeneratedSweepCorrelation?.ToString("0.000") ?? "—"} " +
            $"ref↔mic@delay={diagnostics.RefVsMicCorrelationAfterBestDelay?.ToString("0.000") ?? "—"} " +
            $"delayMs={diagnostics.BestDelayMs?.ToString("0.###") ?? "—"}");
    }

    /// <summary>
    /// Runs its checks in order, and the first failure returns an invalid resolution; null means
    /// routing is acceptable. Callers read the explanation from OverrideReason and ignore the out
    /// value. SmartAuto stops after the swap and acoustic-context checks. Only explicit profiles
    /// reach the wrong-REF and 0.70/0.50 correlation checks at the end.
    /// </summary>
    private static SmartMeasureResolution? TryBuildInvalidRouting(
        SweepTestMeasurementMode selectedProfile,
        SweepReferenceSourceKind refSource,
        SweepCorrelationDiagnostics? diagnostics,
        out string? reason)
    {
        reason = null;

        if (diagnostics is null || !diagnostics.Success)
        {
            // An unsuccessful result uses its own UnavailableReason when one is set; otherwise it
            // uses the generic text.
            reason = diagnostics?.UnavailableReason ?? "Correlation diagnostics unavailable.";
            return BuildInvalid(selectedProfile, reason);
        }

        if (diagnostics.PossibleChannelSwap)
        {
            reason = "Possible REF/MIC channel swap — swap Input 1 and Input 2.";
            return BuildInvalid(selectedProfile, reason);
        }

        if (selectedProfile == SweepTestMeasurementMode.ElectricalLoopback)
            return TryBuildInvalidElectricalLoopback(selectedProfile, diagnostics, out reason);

        if (CapturedReferenceTfGateHelper.IsAcousticTfContext(selectedProfile, refSource))
            return TryBuildInvalidAcoustic(selectedProfile, diagnostics, out reason);

        // SmartAuto is excluded here on purpose, because its DSP decision is made later by
        // LooksLikeDspPath, not by these preconditions.
        if (selectedProfile != SweepTestMeasurementMode.SmartAuto
            && CapturedReferenceTfGateHelper.IsExternalTfContext(selectedProfile, refSource))
        {
            return TryBuildInvalidExternalTf(selectedProfile, refSource, diagnostics, out reason);
        }

        if (selectedProfile == SweepTestMeasurementMode.SmartAuto)
            return null;

        // Reached only by explicit profiles that match none of the contexts above.
        if (diagnostics.PossibleWrongRefSource)
        {
            reason = "REF does not match generated sweep — check loopback cable and REF source.";
            return BuildInvalid(selectedProfile, reason);
        }

        if (diagnostics.RefVsGeneratedSweepCorrelation is not { } refGen
            || !AlignmentCorrelationSemantics.IsDelayStrengthPass(refGen, 0.7))
        {
            reason = string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"REF vs generated sweep too low ({diagnostics.RefVsGeneratedSweepCorrelation?.ToString("0.000") ?? "—"}, need ≥0.70).");
            return BuildInvalid(selectedProfile, reason);
        }

        if (!AlignmentCorrelationSemantics.IsDelayStrengthPass(diagnostics.MicVsGeneratedSweepCorrelation ?? 0, 0.5))
        {
            reason = string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"MIC vs generated sweep too low ({diagnostics.MicVsGeneratedSweepCorrelation:0.000}, need ≥0.50).");
            return BuildInvalid(selectedProfile, reason);
        }

        return null;
    }

    /// <summary>
    /// Validation for an explicit loopback profile. It uses the same 0.90 REF and MIC thresholds as
    /// LooksLikeElectricalLoopback, but does not check the aligned correlation or the delay.
    /// </summary>
    private static SmartMeasureResolution? TryBuildInvalidElectricalLoopback(
        SweepTestMeasurementMode selectedProfile,
        SweepCorrelationDiagnostics diagnostics,
        out string? reason)
    {
        reason = null;
        if (diagnostics.RefVsGeneratedSweepCorrelation is not { } refGen
            || !AlignmentCorrelationSemantics.IsDelayStrengthPass(refGen, LoopbackRefGenMin))
        {
            reason = string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"Electrical loopback: REF vs generated too low ({diagnostics.RefVsGeneratedSweepCorrelation?.ToString("0.000") ?? "—"}).");
            return BuildInvalid(selectedProfile, reason);
        }

        if (!AlignmentCorrelationSemantics.IsDelayStrengthPass(diagnostics.MicVsGeneratedSweepCorrelation ?? 0, LoopbackMicGenMin))
        {
            reason = string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"Electrical loopback: MIC vs generated too low ({diagnostics.MicVsGeneratedSweepCorrelation:0.000}).");
            return BuildInvalid(selectedProfile, reason);
        }

        return null;
    }

    /// <summary>
    /// Delegates entirely to the acoustic preconditions. Their failure text becomes the
    /// resolution's reason.
    /// </summary>
    private static SmartMeasureResolution? TryBuildInvalidAcoustic(
        SweepTestMeasurementMode selectedProfile,
        SweepCorrelationDiagnostics diagnostics,
        out string? reason)
    {
        reason = null;
        if (!CapturedReferenceTfGateHelper.MeetsAcousticTfPreconditions(diagnostics, out reason))
            return BuildInvalid(selectedProfile, reason);

        return null;
    }

    /// <summary>
    /// The DSP profile needs REF on Input 1 before the captured-reference preconditions are
    /// checked, so the REF-source message takes precedence.
    /// </summary>
    private static SmartMeasureResolution? TryBuildInvalidExternalTf(
        SweepTestMeasurementMode selectedProfile,
        SweepReferenceSourceKind refSource,
        SweepCorrelationDiagnostics diagnostics,
        out string? reason)
    {
        reason = null;
        if (selectedProfile == SweepTestMeasurementMode.ExternalTfDsp
            && refSource != SweepReferenceSourceKind.ExternalInputChannel)
        {
            reason = "DSP / External TF profile requires External REF on Input 1.";
            return BuildInvalid(selectedProfile, reason);
        }

        if (!CapturedReferenceTfGateHelper.MeetsCapturedReferencePreconditions(diagnostics, out reason))
            return BuildInvalid(selectedProfile, reason);

        return null;
    }

    /// <summary>
    /// Invalid results keep NormalRoomMic as the final mode but carry RunIntent.None. That final
    /// mode does not mean the run proceeds.
    /// </summary>
    private static SmartMeasureResolution BuildInvalid(SweepTestMeasurementMode selectedProfile, string? reason) =>
        new()
        {
            SelectedProfile = selectedProfile,
            DetectedKind = SmartMeasureDetectedKind.InvalidRouting,
            FinalAnalysisMode = SweepTestMeasurementMode.NormalRoomMic,
            RunIntent = MeasureRunIntent.None,
            DetectedLabel = FormatDetectedLabel(SmartMeasureDetectedKind.InvalidRouting),
            OverrideReason = reason
        };

    /// <summary>
    /// All four conditions must hold: REF↔gen ≥0.90, MIC↔gen ≥0.90, aligned REF↔MIC ≥0.995 and
    /// |delay| ≤0.5 ms. For example, 0.3 ms with 0.998 is loopback, but 0.8 ms or 0.99 is not. A
    /// missing value fails its test.
    /// </summary>
    private static bool LooksLikeElectricalLoopback(SweepCorrelationDiagnostics diag)
    {
        if (diag.RefVsGeneratedSweepCorrelation is not { } refGen
            || !AlignmentCorrelationSemantics.IsDelayStrengthPass(refGen, LoopbackRefGenMin))
            return false;

        if (!AlignmentCorrelationSemantics.IsDelayStrengthPass(diag.MicVsGeneratedSweepCorrelation ?? 0, LoopbackMicGenMin))
            return false;

        if (diag.RefVsMicCorrelationAfterBestDelay is not { } after
            || !AlignmentCorrelationSemantics.IsDelayStrengthPass(after, LoopbackBestDelayCorrMin))
            return false;

        if (diag.BestDelayMs is not { } delayMs || Math.Abs(delayMs) > LoopbackMaxDelayMs)
            return false;

        return true;
    }

    /// <summary>
    /// True when diagnostics look like a speaker→air→mic capture (air delay + non-cable MIC),
    /// not a DSP/cable path with a larger internal processing delay.
    /// </summary>
    public static bool LooksLikeAcousticMicPath(SweepCorrelationDiagnostics diag)
    {
        if (LooksLikeElectricalLoopback(diag))
            return false;

        // A MIC that matches the generated sweep at the loopback level is treated as electrical,
        // never acoustic.
        var micGen = diag.MicVsGeneratedSweepCorrelation ?? 0;
        if (AlignmentCorrelationSemantics.IsDelayStrengthPass(micGen, LoopbackMicGenMin))
            return false;

        // At least one of the two captured levels must be usable. Both failing rules out acoustic.
        if (!CapturedReferenceTfGateHelper.IsCapturedMicLevelOk(diag)
            && !CapturedReferenceTfGateHelper.IsCapturedRefLevelOk(diag))
            return false;

        // An air path alone is enough. For example, a best delay of 3.1 ms (or −3.1 ms) passes the
        // 2 ms minimum and returns true.
        if (diag.BestDelayMs is { } delayMs && Math.Abs(delayMs) >= AcousticAirPathMinDelayMs)
            return true;

        // Short-delay acoustic case: the MIC sits in the 0.5 to below 0.9 band and the aligned
        // REF↔MIC correlation is 0.85 or more. For example, 1.2 ms with mic 0.7 and aligned 0.9
        // returns true, but aligned 0.6 does not.
        if (AlignmentCorrelationSemantics.IsDelayStrengthPass(micGen, 0.5)
            && AlignmentCorrelationSemantics.IsDelayStrengthBelow(micGen, LoopbackMicGenMin))
        {
            if (diag.RefVsMicCorrelationAfterBestDelay is { } after
                && AlignmentCorrelationSemantics.IsDelayStrengthPass(after, 0.85))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Accepts DSP only after loopback and acoustic are ruled out and the captured-reference
    /// preconditions hold. After that, any one of the rule blocks below is enough.
    /// </summary>
    private static bool LooksLikeDspPath(SweepCorrelationDiagnostics diag)
    {
        if (LooksLikeElectricalLoopback(diag))
            return false;

        if (LooksLikeAcousticMicPath(diag))
            return false;

        if (!CapturedReferenceTfGateHelper.MeetsCapturedReferencePreconditions(diag, out _))
            return false;

        if (HasStrongInvertedExternalTfEvidence(diag))
            return true;

        // Early-delay rule: REF tracks the sweep, REF↔MIC aligns weakly, the MIC value is present
        // but does not match, and |delay| lies above 0.5 ms and at most 5 ms.
        if (diag.RefVsGeneratedSweepCorrelation is { } refGen
            && AlignmentCorrelationSemantics.IsDelayStrengthPass(refGen, 0.7)
            && diag.RefVsMicCorrelationAfterBestDelay is { } afterDelay
            && AlignmentCorrelationSemantics.IsDelayStrengthPass(afterDelay, 0.15)
            && diag.MicVsGeneratedSweepCorrelation is { } micGenEarly
            && !AlignmentCorrelationSemantics.IsDelayStrengthPass(micGenEarly, 0.5)
            && diag.BestDelayMs is { } earlyDelay
            && Math.Abs(earlyDelay) > LoopbackMaxDelayMs
            && Math.Abs(earlyDelay) <= 5.0)
        {
            return true;
        }

        // REF misses the generated sweep while the MIC matches it. BuildDspAutoReason reports this
        // pattern as a separate-output REF loopback.
        if (diag.RefVsGeneratedSweepCorrelation is { } refGen2
            && !AlignmentCorrelationSemantics.IsDelayStrengthPass(refGen2, 0.7)
            && AlignmentCorrelationSemantics.IsDelayStrengthPass(diag.MicVsGeneratedSweepCorrelation ?? 0, 0.5))
        {
            return true;
        }

        // Both REF and MIC match the sweep. The capture is DSP if anything falls short of
        // loopback: low raw REF↔MIC, a delay above 0.5 ms, or aligned correlation below 0.995.
        if (diag.RefVsGeneratedSweepCorrelation is { } refGen3
            && AlignmentCorrelationSemantics.IsDelayStrengthPass(refGen3, 0.7)
            && AlignmentCorrelationSemantics.IsDelayStrengthPass(diag.MicVsGeneratedSweepCorrelation ?? 0, 0.5))
        {
            var rawLow = diag.RefVsMicCorrelationRaw is { } refMicRaw
                && !AlignmentCorrelationSemantics.IsDelayStrengthPass(refMicRaw, DspRawRefMicLowThreshold);
            var delayAboveLoopback = diag.BestDelayMs is { } delayMidMic
                && Math.Abs(delayMidMic) > LoopbackMaxDelayMs;
            var afterBelowLoopback = diag.RefVsMicCorrelationAfterBestDelay is not { } ac
                || !AlignmentCorrelationSemantics.IsDelayStrengthPass(ac, LoopbackBestDelayCorrMin);
            return rawLow || delayAboveLoopback || afterBelowLoopback;
        }

        // The two blocks above cover every case with a present REF value and a passing MIC, so
        // this rule can only succeed when REF↔generated is missing.
        return AlignmentCorrelationSemantics.IsDelayStrengthPass(diag.MicVsGeneratedSweepCorrelation ?? 0, 0.5)
               && diag.RefVsMicCorrelationAfterBestDelay is { } refMicAfter
               && AlignmentCorrelationSemantics.IsDelayStrengthPass(refMicAfter, 0.15);
    }

    /// <summary>
    /// Always starts with two fixed explanation sentences. It then adds notes for the
    /// REF-low/MIC-high routing, inverted MIC polarity, low raw correlation and the measured delay,
    /// and joins them with spaces.
    /// </summary>
    private static string BuildDspAutoReason(SweepCorrelationDiagnostics diag)
    {
        var parts = new List<string>
        {
            "Captured REF (Input 1) used as transfer-function reference — RefVsGenerated is diagnostic only.",
            "TF/IR validation used — raw ref↔mic correlation is not the pass/fail gate for DSP path."
        };

        if (diag.RefVsGeneratedSweepCorrelation is { } refGen
            && !AlignmentCorrelationSemantics.IsDelayStrengthPass(refGen, 0.7)
            && AlignmentCorrelationSemantics.IsDelayStrengthPass(diag.MicVsGeneratedSweepCorrelation ?? 0, 0.5))
        {
            parts.Add(string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"Smaart-style routing: MIC matches generated sweep ({diag.MicVsGeneratedSweepCorrelation:0.000}) but REF vs generated low ({refGen:0.000}) — typical when REF loopback is on a separate output."));
        }

        if (diag.MicVsGeneratedSweepCorrelation is { } micInv
            && micInv < 0
            && AlignmentCorrelationSemantics.IsDelayStrengthPass(micInv, 0.5))
        {
            parts.Add(string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"Inverted polarity detected (mic↔gen {micInv:0.000}) — |corr| used for TF validity."));
        }

        if (diag.RefVsMicCorrelationRaw is { } raw
            && !AlignmentCorrelationSemantics.IsDelayStrengthPass(raw, DspRawRefMicLowThreshold))
        {
            parts.Add(string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"Raw ref↔mic correlation low ({raw:0.000}) due to DSP/filtering."));
        }

        if (diag.BestDelayMs is { } delay)
        {
            parts.Add(string.Create(
                System.Globalization.CultureInfo.InvariantCulture,
                $"Diagnostic delay ≈ {delay:0.###} ms (captured REF↔MIC)."));
        }

        return string.Join(" ", parts);
    }

    /// <summary>
    /// Any mode not named here, including NormalRoomMic, is labelled as acoustic.
    /// </summary>
    public static string FormatProfileLabel(SweepTestMeasurementMode mode) =>
        mode switch
        {
            SweepTestMeasurementMode.SmartAuto => "Smart Auto",
            SweepTestMeasurementMode.ElectricalLoopback => "Electrical Loopback Check",
            SweepTestMeasurementMode.ExternalTfDsp => "DSP / External TF Check",
            _ => "Acoustic Mic Measurement"
        };

    /// <summary>
    /// Label text used for DetectedLabel on every resolution built in this class.
    /// </summary>
    public static string FormatDetectedLabel(SmartMeasureDetectedKind kind) =>
        kind switch
        {
            SmartMeasureDetectedKind.ElectricalLoopback => "Electrical Loopback",
            SmartMeasureDetectedKind.DspExternalTf => "DSP / External TF",
            SmartMeasureDetectedKind.AcousticMic => "Acoustic Mic Measurement",
            SmartMeasureDetectedKind.InvalidRouting => "Invalid routing",
            _ => "Unknown"
        };

    /// <summary>
    /// Final-mode labels come from the report helper, so they stay the same as report output rather
    /// than these profile labels.
    /// </summary>
    public static string FormatFinalModeLabel(SweepTestMeasurementMode mode) =>
        ExternalTfReportHelper.FormatMeasurementModeLabel(mode);
}
