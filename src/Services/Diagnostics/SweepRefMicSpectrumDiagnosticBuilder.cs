/*
 * Builds a SweepRefMicSpectrumDiagnostic table. For each of
 * SweepRefMicSpectrumDiagnostic.StandardFrequenciesHz it samples the reference and mic spectra
 * computed from the debug capture, plus the measurement result's transfer magnitude and coherence.
 * It returns false with a null diagnostic when the bundle is null or the spectra cannot be
 * computed. Each cell takes the nearest finite bin in log frequency, and a cell is null when no
 * such bin exists.
 */
using System;
using System.Collections.Generic;
using MineLix.Models;
using MineLix.Models.Diagnostics;
using MineLix.Services.Audio;
using MineLix.Services.Measurement;

namespace MineLix.Services.Diagnostics;

public static class SweepRefMicSpectrumDiagnosticBuilder
{
    public static bool TryBuild(
        SweepRawCaptureExportService.DebugCaptureBundle bundle,
        double sweepDurationSeconds,
        SignalGeneratorService signalGenerator,
        int playbackChannels,
        SweepMeasurementResult result,
        SweepTestMeasurementMode? mode,
        string? routingText,
        int runId,
        out SweepRefMicSpectrumDiagnostic? diagnostic)
    {
        diagnostic = null;
        if (bundle == null)
        {
            return false;
        }

        if (!SweepCaptureRefMicFftHelper.TryComputeMagnitudeSpectra(
                bundle,
                sweepDurationSeconds,
                signalGenerator,
                playbackChannels,
                out double[] freqs,
                out double[] refDb,
                out double[] micDb))
        {
            return false;
        }

        var rows = new List<SweepRefMicSpectrumDiagnostic.Row>(SweepRefMicSpectrumDiagnostic.StandardFrequenciesHz.Length);
        foreach (double targetHz in SweepRefMicSpectrumDiagnostic.StandardFrequenciesHz)
        {
            double? refValue = SweepCaptureRefMicFftHelper.InterpolateLogFrequency(freqs, refDb, targetHz);
            double? micValue = SweepCaptureRefMicFftHelper.InterpolateLogFrequency(freqs, micDb, targetHz);
            // The transfer magnitude and coherence come from the result's own arrays, not from the
            // capture FFT. Each lookup walks only the shorter of its two lists.
            double? tfValue = SweepCaptureRefMicFftHelper.InterpolateLogFrequency(result.FrequenciesHz, result.MagnitudeDb, targetHz);
            double? cohValue = SweepCaptureRefMicFftHelper.InterpolateLogFrequency(
                result.FrequenciesHz,
                result.MagnitudeCoherenceGamma2,
                targetHz);
            rows.Add(new SweepRefMicSpectrumDiagnostic.Row(targetHz, refValue, micValue, tfValue, cohValue));
        }

        // The timestamp is UTC, unlike the local-time session log. Mode is null when no mode is
        // given.
        diagnostic = new SweepRefMicSpectrumDiagnostic
        {
            RunId = runId,
            Mode = mode?.ToString(),
            DelayMs = result.TotalMeasuredDelayMs,
            RoutingText = routingText,
            TimestampUtc = DateTime.UtcNow,
            Rows = rows,
        };

        return true;
    }
}
