/*
 * Throttles live RTA preview updates during the wizard's pink-noise capture to one applied frame
 * per 100 ms. Callers store the newest arrays and request a dispatcher pass; an interlocked flag
 * keeps at most one pass queued, and an early pass re-queues itself.
 */
using System;
using System.Threading;
using System.Windows;
using MineLix.Models.AutoEq;
using MineLix.Services.Analysis.AutoEq;

namespace MineLix.ViewModels;

/// <summary>
/// Coalesced presentation-only RTA while pink measure accepts frames (10 Hz).
/// </summary>
public partial class MainViewModel
{
    internal void ScheduleAutoEqWizardLivePreviewUpdate(double[]? latestFrequencyHz = null, double[]? latestMagnitudeDb = null)
    {
        if (!IsAutoEqWizardPinkAccumulationActive)
            return;

        if (latestFrequencyHz is { Length: > 0 } && latestMagnitudeDb is { Length: > 0 } &&
            latestFrequencyHz.Length == latestMagnitudeDb.Length)
        {
            // Copies are kept so later changes to the caller's buffers do not alter the stored
            // frame; empty or mismatched arrays leave the previous frame in place.
            _autoEqLivePreviewRawFreq = (double[])latestFrequencyHz.Clone();
            _autoEqLivePreviewRawMag = (double[])latestMagnitudeDb.Clone();
        }

        if (Interlocked.CompareExchange(ref _autoEqLivePreviewDispatchScheduled, 1, 0) != 0)
            return;

        Application.Current?.Dispatcher.BeginInvoke(
            System.Windows.Threading.DispatcherPriority.Normal,
            ApplyAutoEqWizardLivePreviewCoalesced);
    }

    private void ApplyAutoEqWizardLivePreviewCoalesced()
    {
        // Cleared first so frames arriving while this runs can queue the next pass.
        Interlocked.Exchange(ref _autoEqLivePreviewDispatchScheduled, 0);

        if (!IsAutoEqWizardPinkAccumulationActive)
            return;

        var now = Environment.TickCount64;
        // Example: last applied at 1000 ms and now 1060 ms gives 60 < 100, so the pass is
        // re-queued with no new data and the stored frame waits.
        if (now - _autoEqLivePreviewLastAppliedMs < 100)
        {
            ScheduleAutoEqWizardLivePreviewUpdate();
            return;
        }

        if (!_autoEqNoiseMeasurementService.TryBuildLivePreviewFrame(out var frame, _autoEqLivePreviewRawFreq, _autoEqLivePreviewRawMag))
            return;

        _autoEqLivePreviewLastAppliedMs = now;
        _autoEqNoiseMeasurementService.NotifyUiFrameRendered();
        ApplyAutoEqWizardLiveMeasurementFrame(frame);
    }
}
