/*
 * Saves the two readiness validation records into one JSON string in the user settings and
 * restores them from it. CaptureToSettings copies each record field by field into the shared
 * persisted shape, stores the status as its enum name, and serializes both records together.
 * ApplyFromSettings reverses this and replaces both records in the state. The two directions must
 * list the same fields, or a value written by one side is dropped by the other.
 */
using System.Text.Json;
using MineLix.Models;

namespace MineLix.Services.Ui;

/// <summary>
/// Keeps the electrical-loopback and DSP-path validations in the settings file
/// (<see cref="UserAppSettings.MeasurementReadinessJson"/>, a <see cref="MeasurementReadinessSnapshot"/>),
/// so a validation survives a restart until its I/O fingerprint no longer matches.
/// </summary>
public static class MeasurementReadinessPersistence
{
    /// <summary>
    /// Only sets the settings property. Any earlier JSON is overwritten, and nothing here writes
    /// the settings object anywhere.
    /// </summary>
    public static void CaptureToSettings(MeasurementReadinessState state, UserAppSettings settings)
    {
        // Each record is written on every capture, including one that was never validated, so the
        // snapshot always holds both entries.
        var snapshot = new MeasurementReadinessSnapshot
        {
            Electrical = ToPersisted(state.ElectricalLoopback),
            Dsp = ToPersisted(state.DspPath),
        };
        // Default serializer options are used, so reading back must also use the defaults.
        settings.MeasurementReadinessJson = JsonSerializer.Serialize(snapshot);
    }

    /// <summary>
    /// Replaces both records with the saved ones. Missing or unreadable JSON, and a record that
    /// was not saved, leave a record with status Unknown.
    /// </summary>
    public static void ApplyFromSettings(UserAppSettings settings, MeasurementReadinessState state)
    {
        // Stays null when the JSON is blank, unreadable or the literal "null"; each of these
        // resets both records below.
        MeasurementReadinessSnapshot? snapshot = null;
        if (!string.IsNullOrWhiteSpace(settings.MeasurementReadinessJson))
        {
            try
            {
                // Deserializing the text "null" returns null rather than throwing, and it is
                // handled like missing JSON.
                snapshot = JsonSerializer.Deserialize<MeasurementReadinessSnapshot>(settings.MeasurementReadinessJson);
            }
            catch (JsonException)
            {
                // Only JsonException is caught, so malformed text resets both records instead of
                // throwing. Other exception types still propagate.
                snapshot = null;
            }
        }

        // A null snapshot or a null entry gives a freshly constructed record, not the record the
        // state held before.
        state.ElectricalLoopback = ToElectrical(snapshot?.Electrical);
        state.DspPath = ToDsp(snapshot?.Dsp);
    }

    /// <summary>
    /// The status is stored by name, so reordering or renumbering the enum does not shift statuses
    /// that were already saved.
    /// </summary>
    private static PersistedValidationRecord ToPersisted(ElectricalLoopbackValidationRecord r) =>
        new()
        {
            Status = r.Status.ToString(),
            ValidatedAtUtc = r.ValidatedAtUtc,
            Fingerprint = r.IoFingerprint,
            RefRmsDbfs = r.RefRmsDbfs,
            MicRmsDbfs = r.MicRmsDbfs,
            AlignmentCorrelation = r.AlignmentCorrelation,
            TotalDelayMs = r.TotalDelayMs,
            HfCoherenceMean = r.HfCoherenceMean,
            VerdictSummary = r.VerdictSummary,
        };

    /// <summary>
    /// The DSP record uses the same persisted type as the electrical one; the electrical-only
    /// fields stay at their defaults here.
    /// </summary>
    private static PersistedValidationRecord ToPersisted(DspPathValidationRecord r) =>
        new()
        {
            Status = r.Status.ToString(),
            ValidatedAtUtc = r.ValidatedAtUtc,
            Fingerprint = r.IoFingerprint,
            RefVsGeneratedSweep = r.RefVsGeneratedSweep,
            MicVsGeneratedSweep = r.MicVsGeneratedSweep,
            TfValidPointCount = r.TfValidPointCount,
            IrPeakDelayMs = r.IrPeakDelayMs,
            HfCoherenceMean = r.HfCoherenceMean,
            IrPeakConfidenceLabel = r.IrPeakConfidenceLabel,
            VerdictSummary = r.VerdictSummary,
            FailureDetail = r.FailureDetail,
        };

    /// <summary>
    /// Mirror of the electrical ToPersisted. A field added there must be added here too, or it will
    /// not survive a restart.
    /// </summary>
    private static ElectricalLoopbackValidationRecord ToElectrical(PersistedValidationRecord? p) =>
        p == null
            ? new ElectricalLoopbackValidationRecord()
            : new ElectricalLoopbackValidationRecord
            {
                Status = ParseStatus(p.Status),
                ValidatedAtUtc = p.ValidatedAtUtc,
                IoFingerprint = p.Fingerprint,
                RefRmsDbfs = p.RefRmsDbfs,
                MicRmsDbfs = p.MicRmsDbfs,
                AlignmentCorrelation = p.AlignmentCorrelation,
                TotalDelayMs = p.TotalDelayMs,
                HfCoherenceMean = p.HfCoherenceMean,
                VerdictSummary = p.VerdictSummary,
            };

    /// <summary>
    /// Mirror of the DSP ToPersisted. Status goes through ParseStatus, so an unrecognized saved
    /// name reads back as Unknown.
    /// </summary>
    private static DspPathValidationRecord ToDsp(PersistedValidationRecord? p) =>
        p == null
            ? new DspPathValidationRecord()
            : new DspPathValidationRecord
            {
                Status = ParseStatus(p.Status),
                ValidatedAtUtc = p.ValidatedAtUtc,
                IoFingerprint = p.Fingerprint,
                RefVsGeneratedSweep = p.RefVsGeneratedSweep,
                MicVsGeneratedSweep = p.MicVsGeneratedSweep,
                TfValidPointCount = p.TfValidPointCount,
                IrPeakDelayMs = p.IrPeakDelayMs,
                HfCoherenceMean = p.HfCoherenceMean,
                IrPeakConfidenceLabel = p.IrPeakConfidenceLabel,
                VerdictSummary = p.VerdictSummary,
                FailureDetail = p.FailureDetail,
            };

    /// <summary>An unknown or blank status name reads as Unknown.</summary>
    private static ValidationStatusKind ParseStatus(string? name) =>
        Enum.TryParse<ValidationStatusKind>(name, ignoreCase: true, out var status) && Enum.IsDefined(status)
            ? status
            : ValidationStatusKind.Unknown;
}
