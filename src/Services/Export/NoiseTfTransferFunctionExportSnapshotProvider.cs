/*
 * Turns the rendered Noise TF frame into a validated, neutral transfer-function export snapshot.
 * The frame must exist, belong to the expected session and carry at least one frequency bin. It
 * then goes through NoiseTfSnapshotFactory, its arrays are copied into a new snapshot, and the
 * snapshot's own TryValidate decides whether it is returned.
 */
using System.Globalization;
using MineLix.Models;
using MineLix.Services.Measurement;

namespace MineLix.Services.Export;

/// <summary>
/// Builds an export-ready <see cref="TransferFunctionExportSnapshot"/> from the
/// currently rendered Noise TF frame.
/// </summary>
public static class NoiseTfTransferFunctionExportSnapshotProvider
{
    public static bool TryCreate(
        NoiseTfDisplayFrame rendered,
        long expectedSessionId,
        string traceName,
        int sampleRateHz,
        int fftSize,
        string smoothingLabel,
        out TransferFunctionExportSnapshot? snapshot,
        out string? errorMessage)
    {
        snapshot = null;
        // Both outs start null so each early return below leaves them defined.
        errorMessage = null;

        if (rendered == null)
        {
            errorMessage = "Chưa có kết quả Noise TF để xuất.";
            return false;
        }

        // A mismatch means the frame was rendered for a different session than the one this export
        // was requested for.
        if (rendered.SessionId != expectedSessionId)
        {
            errorMessage = "Noise TF session changed before export could complete.";
            return false;
        }

        if (rendered.FrequenciesHz.Length == 0)
        {
            errorMessage = "Noise TF frequency data is empty.";
            return false;
        }

        NoiseTfSnapshot tfSnapshot = NoiseTfSnapshotFactory.Create(rendered);

        // Effective delay prefers the inserted delay recorded at capture and falls back to DelayMs
        // when that is null. Arrays are fresh copies, so later writes to the factory's arrays do
        // not reach the export. The session id uses invariant culture (42 becomes "42"), and the
        // band is fixed at 20 Hz to 20 kHz.
        var created = new TransferFunctionExportSnapshot
        {
            SourceKind = TransferFunctionSourceKind.NoiseTf,
            DataSourceDescription = "Kết quả hiện tại — Noise TF",
            TraceName = traceName,
            SessionId = expectedSessionId.ToString(CultureInfo.InvariantCulture),
            CapturedUtc = DateTimeOffset.UtcNow,
            SampleRateHz = sampleRateHz,
            FftSize = fftSize,
            SmoothingLabel = smoothingLabel,
            EffectiveDelayMs = tfSnapshot.EffectiveInsertedDelayMsAtCapture ?? tfSnapshot.DelayMs,
            IsPolarityInverted = rendered.InvertedPhasePresentation,
            FrequenciesHz = Clone(tfSnapshot.FrequenciesHz),
            MagnitudesDb = Clone(tfSnapshot.DisplayMagnitudeDb),
            PhasesDegrees = Clone(tfSnapshot.DisplayPhaseDegrees),
            CoherenceValues = Clone(tfSnapshot.Coherence),
            HasTrueCoherence = true,
            IsFrozen = true,
            ExportBandStartHz = 20d,
            ExportBandEndHz = 20000d
        };

        // Assigned before validation and reset to null if it fails, so callers get either a valid
        // snapshot or none.
        snapshot = created;

        if (!created.TryValidate(out errorMessage))
        {
            snapshot = null;
            return false;
        }

        return true;
    }

    private static double[] Clone(double[] source)
    {
        var copy = new double[source.Length];
        Array.Copy(source, copy, source.Length);
        return copy;
    }
}
