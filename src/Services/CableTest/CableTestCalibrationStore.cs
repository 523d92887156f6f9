/*
 * Keeps per-mode cable-test interface calibrations, converting them to and from the settings entry
 * list and deciding whether a stored calibration still fits the current session. LoadFromSettings
 * turns valid settings entries into a map keyed by mode. If no entry is usable, it rebuilds the
 * map from the legacy single-calibration fields. WriteToSettings stores the map back and copies
 * the Xlr123 calibration into those legacy fields. MatchesSession and DescribeSessionMismatch run
 * the same checks in the same order, and the panel formatters use them to build status text.
 */
using MineLix.Models;

namespace MineLix.Services.CableTest;

public static class CableTestCalibrationStore
{
    /// <summary>
    /// Stamped into each calibration made by CreateFromPlan; raising it makes every stored
    /// calibration fail MatchesSession, which DescribeSessionMismatch reports as "planOrAlgorithm".
    /// </summary>
    public const int CurrentAlgorithmVersion = 1;

    public static IReadOnlyDictionary<CableTestMode, CableTestInterfaceCalibration> LoadFromSettings(UserAppSettings? settings)
    {
        // Always returns a map, even for null settings; ExternalDsp is never a key.
        var map = new Dictionary<CableTestMode, CableTestInterfaceCalibration>();
        if (settings == null)
            return map;

        foreach (var entry in settings.CableTestCalibrationsByMode)
        {
            // Invalid entries become null and are dropped; a later valid entry for the same mode
            // overwrites an earlier one.
            var cal = FromEntry(entry);
            if (cal != null && cal.Mode != CableTestMode.ExternalDsp)
                map[cal.Mode] = cal;
        }

        // The legacy fields are read only when no per-mode entry survived, so they never override
        // saved per-mode data.
        if (map.Count == 0)
            MigrateLegacySingleCalibration(settings, map);

        return map;
    }

    public static void WriteToSettings(UserAppSettings settings, IReadOnlyDictionary<CableTestMode, CableTestInterfaceCalibration> byMode)
    {
        // Sorting by enum value gives a stable list order no matter how the dictionary enumerates.
        settings.CableTestCalibrationsByMode = byMode.Values
            .Where(c => c.Mode != CableTestMode.ExternalDsp)
            .OrderBy(c => c.Mode)
            .Select(ToEntry)
            .ToList();

        // Without an Xlr123 calibration the legacy fields keep whatever they held before.
        if (byMode.TryGetValue(CableTestMode.Xlr123, out var xlr))
        {
            settings.CableTestInterfaceDelayOffsetMs = xlr.InterfaceDelayOffsetMs;
            settings.CableTestCalibrationSampleRate = xlr.SampleRate;
            settings.CableTestCalibrationBackend = xlr.Backend;
            settings.CableTestCalibrationOutputDeviceId = xlr.OutputDeviceId;
            settings.CableTestCalibrationInputDeviceId = xlr.InputDeviceId;
            settings.CableTestCalibrationUtc = xlr.CalibratedUtc;
        }
    }

    public static CableTestInterfaceCalibration CreateFromPlan(
        CableTestMode mode,
        double offsetMs,
        int sampleRate,
        string backend,
        string outputDeviceId,
        string inputDeviceId)
    {
        // The current plan's duration, level and frequency range are captured so MatchesSession
        // can later detect a plan change.
        var plan = CableSweepTestService.ResolvePlan(mode);
        return new CableTestInterfaceCalibration(
            mode,
            offsetMs,
            sampleRate,
            backend,
            outputDeviceId,
            inputDeviceId,
            plan.DurationSeconds,
            plan.LevelDbFs,
            plan.StartHz,
            plan.EndHz,
            CurrentAlgorithmVersion,
            DateTime.UtcNow);
    }

    public static bool MatchesSession(
        CableTestInterfaceCalibration? calibration,
        CableTestMode mode,
        string backend,
        string outputDeviceId,
        string inputDeviceId,
        int sampleRate,
        bool requireExactSampleRate = true)
    {
        // A non-positive session sample rate never matches, even when the exact-rate check is
        // turned off.
        if (calibration == null || calibration.Mode != mode || sampleRate <= 0)
            return false;
        if (!string.Equals(calibration.Backend, backend, StringComparison.OrdinalIgnoreCase))
            return false;
        if (requireExactSampleRate && calibration.SampleRate != sampleRate)
            return false;
        // A blank stored device id works as a wildcard; a stored id must equal the session id,
        // ignoring case.
        if (!string.IsNullOrWhiteSpace(calibration.OutputDeviceId)
            && !string.Equals(calibration.OutputDeviceId, outputDeviceId, StringComparison.OrdinalIgnoreCase))
            return false;
        if (!string.IsNullOrWhiteSpace(calibration.InputDeviceId)
            && !string.Equals(calibration.InputDeviceId, inputDeviceId, StringComparison.OrdinalIgnoreCase))
            return false;
        var plan = CableSweepTestService.ResolvePlan(mode);
        // Plan values are compared with tolerances of 0.01 s for duration, 0.01 dB for level and
        // 0.5 Hz for each frequency edge, so rounding noise from storage does not force a
        // recalibration.
        if (Math.Abs(calibration.SweepDurationSeconds - plan.DurationSeconds) > 0.01
            || Math.Abs(calibration.SweepLevelDbfs - plan.LevelDbFs) > 0.01
            || Math.Abs(calibration.FreqMin - plan.StartHz) > 0.5
            || Math.Abs(calibration.FreqMax - plan.EndHz) > 0.5
            || calibration.AlgorithmVersion != CurrentAlgorithmVersion)
            return false;
        return true;
    }

    /// <summary>MatchesSession for baseline ms: skips the exact sample-rate check.</summary>
    public static bool MatchesSessionForBaselineMs(
        CableTestInterfaceCalibration? calibration,
        CableTestMode mode,
        string backend,
        string outputDeviceId,
        string inputDeviceId,
        int sampleRate) => MatchesSession(calibration, mode, backend, outputDeviceId, inputDeviceId, sampleRate, requireExactSampleRate: false);

    public static string? DescribeSessionMismatch(
        CableTestInterfaceCalibration? calibration,
        CableTestMode mode,
        string backend,
        string outputDeviceId,
        string inputDeviceId,
        int sampleRate,
        bool requireExactSampleRate = true)
    {
        // Returns a short reason for the first failing check in MatchesSession order, or null when
        // the calibration matches. The backend and sample-rate reasons begin with a fixed keyword
        // followed by both values, and callers test that prefix.
        if (calibration == null)
            return "missing";
        if (calibration.Mode != mode)
            return $"mode (cal={calibration.Mode}, now={mode})";
        if (sampleRate <= 0)
            return "sampleRate";
        if (!string.Equals(calibration.Backend, backend, StringComparison.OrdinalIgnoreCase))
            return $"backend (cal={calibration.Backend}, now={backend})";
        if (requireExactSampleRate && calibration.SampleRate != sampleRate)
            return $"sampleRate (cal={calibration.SampleRate}, now={sampleRate})";
        if (!string.IsNullOrWhiteSpace(calibration.OutputDeviceId)
            && !string.Equals(calibration.OutputDeviceId, outputDeviceId, StringComparison.OrdinalIgnoreCase))
            return "outputDevice";
        if (!string.IsNullOrWhiteSpace(calibration.InputDeviceId)
            && !string.Equals(calibration.InputDeviceId, inputDeviceId, StringComparison.OrdinalIgnoreCase))
            return "inputDevice";
        // All field checks above have passed at this point, so a remaining failure must come from
        // the plan tolerances or the algorithm version.
        if (!MatchesSession(calibration, mode, backend, outputDeviceId, inputDeviceId, sampleRate, requireExactSampleRate))
            return "planOrAlgorithm";
        return null;
    }

    public static string FormatPanelRefStatus(
        CableTestInterfaceCalibration? calibration,
        CableTestMode selectedMode,
        string backend,
        string outputDeviceId,
        string inputDeviceId,
        int sampleRate)
    {
        // Status text for the selected mode: not calibrated, mismatch, or calibrated with its
        // delay. The exact sample-rate check applies here.
        var label = CableTestDisplayHelper.ModeRefLabel(selectedMode);
        if (calibration == null)
            return $"Ref: {label} not calibrated";
        if (!MatchesSession(calibration, selectedMode, backend, outputDeviceId, inputDeviceId, sampleRate))
            return "Ref: Calibration mismatch — recalibrate";
        return $"Ref: {label} calibrated · {CableTestDisplayHelper.FormatElectricalDelay(calibration.InterfaceDelayOffsetMs)}";
    }

    public static string FormatPanelBaselineStatus(
        CableTestInterfaceCalibration? calibration,
        string backend,
        string outputDeviceId,
        string inputDeviceId,
        int sampleRate)
    {
        // The baseline is always judged against the Xlr123 calibration with the relaxed rate
        // check, so a rate change alone still shows the stored delay.
        if (calibration == null)
            return "Baseline: 0 ms (soundcard ref)";
        if (MatchesSessionForBaselineMs(calibration, CableTestMode.Xlr123, backend, outputDeviceId, inputDeviceId, sampleRate))
        {
            var ms = CableTestDisplayHelper.FormatElectricalDelay(calibration.InterfaceDelayOffsetMs);
            // For example, a calibration made at 48000 Hz in a 96000 Hz session reports both rates
            // next to the delay.
            if (calibration.SampleRate != sampleRate && sampleRate > 0)
                return $"Baseline: {ms} (cal @ {calibration.SampleRate} Hz · now {sampleRate} Hz)";
            return $"Baseline: {ms}";
        }

        // Reasons not mapped below (mode, non-positive sample rate) fall back to the plain 0 ms
        // soundcard-reference text.
        var reason = DescribeSessionMismatch(calibration, CableTestMode.Xlr123, backend, outputDeviceId, inputDeviceId, sampleRate, requireExactSampleRate: false) ?? "unknown";
        // A prefix test is used because the backend reason contains the calibration and session
        // backend names.
        if (reason.StartsWith("backend", StringComparison.Ordinal))
            return "Baseline: mismatch (backend) — dùng 0 ms ref / hoặc recalibrate";
        if (reason is "outputDevice" or "inputDevice")
            return "Baseline: mismatch (device) — dùng 0 ms ref / hoặc recalibrate";
        if (reason == "planOrAlgorithm")
            return "Baseline: mismatch (plan) — dùng 0 ms ref / hoặc recalibrate";
        return "Baseline: 0 ms (soundcard ref)";
    }

    private static void MigrateLegacySingleCalibration(UserAppSettings settings, Dictionary<CableTestMode, CableTestInterfaceCalibration> map)
    {
        // Migration needs a finite offset, a positive sample rate and a non-blank backend; if any
        // is missing the map stays empty.
        if (settings.CableTestInterfaceDelayOffsetMs is not { } offset || !double.IsFinite(offset))
            return;
        if (settings.CableTestCalibrationSampleRate is not { } sr || sr <= 0)
            return;
        if (string.IsNullOrWhiteSpace(settings.CableTestCalibrationBackend))
            return;

        // The single legacy offset is copied to every mode except ExternalDsp. Each copy takes the
        // current plan and algorithm version, so only device, backend and rate checks can reject
        // it. The legacy timestamp is kept, or DateTime.MinValue when it is absent.
        foreach (CableTestMode mode in Enum.GetValues<CableTestMode>())
        {
            if (mode == CableTestMode.ExternalDsp)
                continue;
            map[mode] = CreateFromPlan(
                mode,
                offset,
                sr,
                settings.CableTestCalibrationBackend!.Trim(),
                settings.CableTestCalibrationOutputDeviceId,
                settings.CableTestCalibrationInputDeviceId) with
            {
                CalibratedUtc = settings.CableTestCalibrationUtc ?? DateTime.MinValue
            };
        }
    }

    /// <summary>
    /// Mode names are parsed without regard to case; entries with an unknown mode, a non-finite
    /// offset, a non-positive rate or a blank backend give null.
    /// </summary>
    private static CableTestInterfaceCalibration? FromEntry(CableTestModeCalibrationEntry? entry)
    {
        if (entry == null
            || !Enum.TryParse<CableTestMode>(entry.Mode, ignoreCase: true, out var mode)
            || !double.IsFinite(entry.InterfaceDelayOffsetMs)
            || entry.SampleRate <= 0
            || string.IsNullOrWhiteSpace(entry.Backend))
        {
            return null;
        }

        return new CableTestInterfaceCalibration(
            mode,
            entry.InterfaceDelayOffsetMs,
            entry.SampleRate,
            entry.Backend.Trim(),
            entry.OutputDeviceId,
            entry.InputDeviceId,
            entry.SweepDurationSeconds,
            entry.SweepLevelDbfs,
            entry.FreqMin,
            entry.FreqMax,
            entry.AlgorithmVersion,
            entry.CalibratedUtc ?? DateTime.MinValue);
    }

    /// <summary>
    /// Mode is stored as its enum name, which FromEntry parses back.
    /// </summary>
    private static CableTestModeCalibrationEntry ToEntry(CableTestInterfaceCalibration cal) =>
        new()
        {
            Mode = cal.Mode.ToString(),
            InterfaceDelayOffsetMs = cal.InterfaceDelayOffsetMs,
            SampleRate = cal.SampleRate,
            Backend = cal.Backend,
            OutputDeviceId = cal.OutputDeviceId,
            InputDeviceId = cal.InputDeviceId,
            SweepDurationSeconds = cal.SweepDurationSeconds,
            SweepLevelDbfs = cal.SweepLevelDbfs,
            FreqMin = cal.FreqMin,
            FreqMax = cal.FreqMax,
            AlgorithmVersion = cal.AlgorithmVersion,
            CalibratedUtc = cal.CalibratedUtc
        };
}
