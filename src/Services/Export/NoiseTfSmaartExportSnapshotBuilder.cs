/*
 * Hands validation and construction to the neutral Noise TF export provider, then copies its
 * result field by field into a Smaart-shaped snapshot. The out error message is whatever the
 * provider wrote, because this builder adds no message of its own.
 */
using MineLix.Models;

namespace MineLix.Services.Export;

/// <summary>
/// Converts the rendered Noise TF frame into a Smaart-shaped export snapshot.
/// </summary>
public static class NoiseTfSmaartExportSnapshotBuilder
{
    public static bool TryCreate(
        NoiseTfDisplayFrame rendered,
        long expectedSessionId,
        string traceName,
        int sampleRateHz,
        int fftSize,
        string smoothingLabel,
        out SmaartTransferFunctionExportSnapshot? snapshot,
        out string? errorMessage)
    {
        // Cleared first so every false return leaves the caller with no snapshot.
        snapshot = null;

        if (!NoiseTfTransferFunctionExportSnapshotProvider.TryCreate(
                rendered,
                expectedSessionId,
                traceName,
                sampleRateHz,
                fftSize,
                smoothingLabel,
                out TransferFunctionExportSnapshot? neutral,
                out errorMessage))
        {
            return false;
        }

        // Extra guard on the nullable out value; on this path errorMessage keeps the provider's
        // value.
        if (neutral == null)
        {
            return false;
        }

        // The neutral CapturedUtc becomes ExportedUtc, and every other value keeps its neutral
        // name.
        snapshot = new SmaartTransferFunctionExportSnapshot
        {
            TraceName = neutral.TraceName,
            ExportedUtc = neutral.CapturedUtc,
            SampleRateHz = neutral.SampleRateHz,
            FftSize = neutral.FftSize,
            SmoothingLabel = neutral.SmoothingLabel,
            EffectiveDelayMs = neutral.EffectiveDelayMs,
            IsPolarityInverted = neutral.IsPolarityInverted,
            FrequenciesHz = neutral.FrequenciesHz,
            MagnitudesDb = neutral.MagnitudesDb,
            PhasesDegrees = neutral.PhasesDegrees,
            CoherenceValues = neutral.CoherenceValues,
            SourceKind = neutral.SourceKind,
            DataSourceDescription = neutral.DataSourceDescription,
            SessionId = neutral.SessionId,
            HasTrueCoherence = neutral.HasTrueCoherence,
            IsFrozen = neutral.IsFrozen
        };

        return true;
    }
}
