/*
 * Keeps mic SPL calibration consistent between the current calibration object and the older flat
 * SPL fields in user settings. MergeFromLegacy reads saved settings into a live calibration, and
 * ApplyToLegacyFields writes calibration state back to the flat fields through caller-supplied
 * setters. Both depend on the same offset window and the enabled flag. The Build methods create
 * enabled calibrations stamped with their source, either a 94 dB calibrator or an external SPL
 * meter.
 */
using System;
using MineLix.Models;

namespace MineLix.Services.Ui;

public static class MicSplCalibrationSettingsHelper
{
    /// <summary>Reasonable SPL offset window for preview/analysis (not hard input clamp).</summary>
    public const double MinReasonableOffsetDb = 70.0;
    public const double MaxReasonableOffsetDb = 160.0;

    /// <summary>
    /// Both bounds are inclusive. A non-finite value is never reasonable, so a 94 dB offset passes
    /// and 65 or NaN fails.
    /// </summary>
    public static bool IsReasonableOffset(double offsetDb)
    {
        if (!double.IsFinite(offsetDb))
            return false;
        return offsetDb >= MinReasonableOffsetDb && offsetDb <= MaxReasonableOffsetDb;
    }

    /// <summary>
    /// Null or disabled settings count as uncalibrated, as does an offset outside the window.
    /// </summary>
    public static bool IsCalibrated(MicSplCalibrationSettings? settings) =>
        settings is { Enabled: true } && IsReasonableOffset(settings.OffsetDb);

    /// <summary>Build live calibration from saved settings, falling back to legacy SPL fields.</summary>
    public static MicSplCalibrationSettings MergeFromLegacy(UserAppSettings settings)
    {
        // Saved calibration takes precedence over the legacy fields. The method works on a Clone
        // result rather than the stored object.
        if (settings.MicCalibration != null)
        {
            var copy = settings.MicCalibration.Clone();
            // An out-of-window offset is kept but disabled, so IsCalibrated reports false.
            if (!IsReasonableOffset(copy.OffsetDb))
                copy.Enabled = false;
            return copy;
        }

        // Legacy fields are used only when no calibration object is saved. They become a 94 dB, 1
        // kHz calibrator entry.
        if (settings.SplWorkflowCalibrated && IsReasonableOffset(settings.SplOffsetDb))
        {
            return new MicSplCalibrationSettings
            {
                Enabled = true,
                ReferenceSplDb = 94.0,
                ReferenceFrequencyHz = 1000.0,
                OffsetDb = settings.SplOffsetDb,
                Source = "Calibrator94"
            };
        }

        // With no usable data, the model's default calibration is returned.
        return MicSplCalibrationSettings.CreateDefault();
    }

    /// <summary>Sync legacy SPL mirror fields for compatibility.</summary>
    public static void ApplyToLegacyFields(
        MicSplCalibrationSettings settings,
        Action<double> setSplOffsetDb,
        Action<bool> setSplWorkflowCalibrated)
    {
        // The offset is written only when calibrated.
        if (IsCalibrated(settings))
        {
            setSplOffsetDb(settings.OffsetDb);
            setSplWorkflowCalibrated(true);
            return;
        }

        // Otherwise only the flag is cleared, and the previously stored legacy offset is left as
        // it was.
        setSplWorkflowCalibrated(false);
    }

    /// <summary>Build saved calibration from a completed 94 dB capture.</summary>
    public static MicSplCalibrationSettings BuildSavedCalibration(double offsetDb, DateTimeOffset savedAt) =>
        BuildCalibrator94Calibration(offsetDb, savedAt, null, null);

    /// <summary>
    /// The reference level is fixed at 94 dB and the frequency defaults to 1 kHz. Callers of
    /// BuildSavedCalibration get null weighting and time mode.
    /// </summary>
    public static MicSplCalibrationSettings BuildCalibrator94Calibration(
        double offsetDb,
        DateTimeOffset savedAt,
        string? weighting,
        string? timeMode,
        double referenceFrequencyHz = 1000.0) =>
        new()
        {
            Enabled = true,
            ReferenceSplDb = 94.0,
            ReferenceFrequencyHz = referenceFrequencyHz,
            OffsetDb = offsetDb,
            Source = "Calibrator94",
            Weighting = weighting,
            TimeMode = timeMode,
            SavedAt = savedAt
        };

    /// <summary>
    /// The reference level comes from the meter reading. The frequency defaults to 0 when none was
    /// detected.
    /// </summary>
    public static MicSplCalibrationSettings BuildExternalSplCalibration(
        double offsetDb,
        DateTimeOffset savedAt,
        double referenceSplDb,
        string? weighting,
        string? timeMode,
        double detectedFrequencyHz = 0.0) =>
        new()
        {
            Enabled = true,
            ReferenceSplDb = referenceSplDb,
            ReferenceFrequencyHz = detectedFrequencyHz,
            OffsetDb = offsetDb,
            Source = "ExternalSplMeter",
            Weighting = weighting,
            TimeMode = timeMode,
            SavedAt = savedAt
        };

    /// <summary>Source badge: &quot;External meter&quot; for external SPL meter captures, otherwise &quot;94 dB&quot;.</summary>
    public static string FormatCalibrationSourceLabel(MicSplCalibrationSettings? settings)
    {
        // Null or disabled calibration shows no badge.
        if (settings is not { Enabled: true } cal)
            return string.Empty;
        return cal.IsExternalSplMeterSource
            ? "External meter"
            : "94 dB";
    }
}
