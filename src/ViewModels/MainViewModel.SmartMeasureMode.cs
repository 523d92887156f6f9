/*
 * Tracks which measurement profile was armed for a run and the smart resolution produced for it.
 * It uses them to report, and to choose, the final analysis mode. The stored resolution is reset
 * when a profile is armed and set by StoreSmartMeasureResolution, so later reports describe the
 * current run. The DSP-path and loopback pass checks trust the readiness state first. They then
 * fall back to helper checks on the last sweep result, the external TF metrics and the correlation
 * diagnostics.
 */
using Microsoft.Win32;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NAudio.Wave;
using OxyPlot;
using OxyPlot.Annotations;
using OxyPlot.Axes;
using OxyPlot.Series;
using MineLix.Models;
using MineLix.Services;
using MineLix.Services.Analysis;
using MineLix.Services.Audio;
using MineLix.Services.Measurement;
using MineLix.Services.OperatorMeasurement;
using MineLix.Services.Ui;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    private void ArmMeasureProfileForSession()
    {
        // The profile is captured at arm time so later changes to the selection do not affect this
        // run. The old resolution is dropped so a stale one is not reported.
        _armedMeasureSelectedProfile = SelectedSweepTestMeasurementMode;
        _lastSmartMeasureResolution = null;
    }

    internal SweepTestMeasurementMode ArmedMeasureSelectedProfile => _armedMeasureSelectedProfile;

    internal SmartMeasureResolution? LastSmartMeasureResolution => _lastSmartMeasureResolution;

    internal void StoreSmartMeasureResolution(SmartMeasureResolution resolution)
    {
        // Storing a resolution also sets the active run intent from it.
        _lastSmartMeasureResolution = resolution;
        _activeMeasureRunIntent = resolution.RunIntent;
    }

    internal string FormatSmartMeasureModeReportSection()
    {
        var res = _lastSmartMeasureResolution;
        if (res == null)
        {
            // With no resolution, both lines come from the armed profile, and the detected-mode
            // line is left out.
            return string.Join(
                Environment.NewLine,
                "Measurement selected mode: " + SmartMeasureResolver.FormatProfileLabel(_armedMeasureSelectedProfile),
                "Final analysis mode used: " + SmartMeasureResolver.FormatFinalModeLabel(_armedMeasureSelectedProfile));
        }

        var lines = new List<string>
        {
            "Measurement selected mode: " + SmartMeasureResolver.FormatProfileLabel(res.SelectedProfile),
            "Smart detected mode: " + res.DetectedLabel,
            "Final analysis mode used: " + SmartMeasureResolver.FormatFinalModeLabel(res.FinalAnalysisMode),
        };
        if (!string.IsNullOrWhiteSpace(res.OverrideReason))
        {
            lines.Add("Mode resolution reason: " + res.OverrideReason);
        }

        // The warning is added only when a fixed (non-SmartAuto) profile ended up with an analysis
        // mode other than the one that profile maps to.
        if (res.SelectedProfile != SweepTestMeasurementMode.SmartAuto
            && res.FinalAnalysisMode != SmartMeasureResolution.MapProfileToAnalysisMode(res.SelectedProfile))
        {
            lines.Add("WARNING: Selected profile differs from final analysis mode — check routing and profile selection.");
        }

        return string.Join(Environment.NewLine, lines);
    }

    /// <summary>
    /// The fallback order is the stored resolution, then the external TF path, then the loopback
    /// profile. Any other case gives NormalRoomMic.
    /// </summary>
    internal SweepTestMeasurementMode ResolveFinalAnalysisModeForDisplay()
    {
        var res = _lastSmartMeasureResolution;
        if (res != null)
        {
            return res.FinalAnalysisMode;
        }

        if (_lastSweepUsedExternalTfPath)
        {
            return SweepTestMeasurementMode.ExternalTfDsp;
        }

        return _armedMeasureSelectedProfile == SweepTestMeasurementMode.ElectricalLoopback
            ? SweepTestMeasurementMode.ElectricalLoopback
            : SweepTestMeasurementMode.NormalRoomMic;
    }

    /// <summary>
    /// Returns the same result as the official pass check.
    /// </summary>
    internal bool IsDspPathValidationPass()
    {
        return IsDspPathOfficialPass();
    }

    internal bool IsDspPathOfficialPass()
    {
        // A readiness Pass is enough on its own. Otherwise the last sweep must have used the
        // external TF path, and the helper must pass on the stored results.
        if (_readinessState.DspPath.Status == ValidationStatusKind.Pass)
        {
            return true;
        }

        return _lastSweepUsedExternalTfPath
               && DspPathValidationHelper.IsPass(
                    _lastSweepMeasurementResult,
                    _lastExternalTfMetrics,
                    _lastSweepCorrelationDiagnostics,
                    out _,
                    _operatorMeasuredDelayLockTrust);
    }

    internal bool IsDspPathLabPass()
    {
        // The lab check also accepts a readiness LabPass, so every official pass is also a lab
        // pass here.
        if (_readinessState.DspPath.Status == ValidationStatusKind.Pass
            || _readinessState.DspPath.Status == ValidationStatusKind.LabPass)
        {
            return true;
        }

        return _lastSweepUsedExternalTfPath
               && DspPathValidationHelper.IsLabPass(
                    _lastSweepMeasurementResult,
                    _lastExternalTfMetrics,
                    _lastSweepCorrelationDiagnostics,
                    _operatorMeasuredDelayLockTrust);
    }

    internal bool ResolveInspectorDspLabDelayTrusted()
    {
        // Returns true only when no operator measured-delay trust is set.
        if (_operatorMeasuredDelayLockTrust != MeasuredDelayLockTrust.None)
        {
            return false;
        }

        var metrics = _lastExternalTfMetrics;
        // It also needs external TF metrics whose correlation at the forced delay the delay policy
        // treats as trusted.
        if (metrics == null || !DelayTrustPolicy.IsDelayTrustedForTf(metrics.AlignmentCorrelationAtForcedDelay))
        {
            return false;
        }

        // After that, either a readiness LabPass or a FIR gate tier of LabPass is enough.
        return _readinessState.DspPath.Status == ValidationStatusKind.LabPass
               || DspPathValidationHelper.EvaluateFirGate(
                    _lastSweepMeasurementResult,
                    _lastExternalTfMetrics,
                    _lastSweepCorrelationDiagnostics,
                    _operatorMeasuredDelayLockTrust).Tier == MeasurementFirGateTier.LabPass;
    }

    internal bool IsElectricalLoopbackValidationPass()
    {
        if (_readinessState.ElectricalLoopback.Status == ValidationStatusKind.Pass)
        {
            return true;
        }

        // The fallback applies only when the final mode is loopback and a sweep result exists.
        return ResolveFinalAnalysisModeForDisplay() == SweepTestMeasurementMode.ElectricalLoopback
               && _lastSweepMeasurementResult != null
               && ElectricalLoopbackPassHelper.IsPass(_lastSweepMeasurementResult);
    }

    private bool ShouldConfirmAcousticReadinessBeforeMeasure()
    {
        // Returns true only for the NormalRoomMic profile; SmartAuto and every other profile give
        // false.
        if (_armedMeasureSelectedProfile == SweepTestMeasurementMode.SmartAuto)
        {
            return false;
        }

        return _armedMeasureSelectedProfile == SweepTestMeasurementMode.NormalRoomMic;
    }

    private bool TryConfirmAcousticAfterSmartResolve(SmartMeasureResolution resolution)
    {
        // Returns true in both branches. The acoustic-intent branch also clears the
        // forced-untrusted flag before returning.
        if (resolution.RunIntent != MeasureRunIntent.AcousticMeasurement)
        {
            return true;
        }

        _acousticMeasureForcedUntrusted = false;
        return true;
    }
}
