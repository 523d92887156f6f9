/*
 * Builds a string cache key for a phase-zeroing FIR plan. It joins formatted region bounds, tap
 * count, sample rate, delay and flags with '|', adding separate signatures for the display grid,
 * the fine-phase view, the measurement and the safety settings. Measurement data and residual
 * phase go into the key as 32-bit hashes, not written out. A SafetyCacheKey can be built from an
 * export safety context with BuildSafetyKeyFromContext and passed to Build; a null key is written
 * as "safe:default".
 */
using MineLix.Models;

namespace MineLix.Services.Analysis;

public static class PhaseZeroFirPlanCacheKeyHelper
{
    public static string Build(
        PhaseRegionBounds region,
        int taps,
        double sampleRateHz,
        double delayMs,
        bool delayTrusted,
        IReadOnlyList<double>? displayFreq,
        bool isFinePhaseActive,
        FinePhaseViewState? finePhaseViewState,
        SweepMeasurementResult? measurement = null,
        PhaseFirExportMode exportMode = PhaseFirExportMode.PhaseOnlySafe,
        SafetyCacheKey? safetyKey = null)
    {
        // Only the first bin, the last bin and the count reach the key, each rounded to three
        // decimals. For example, 20…20000 Hz with 512 points gives "20-20000:512", so grids with
        // the same ends and count share a signature. A null or empty grid gives "raw".
        var freqSig = displayFreq is not null && displayFreq.Count > 0
            ? $"{displayFreq[0]:0.###}-{displayFreq[^1]:0.###}:{displayFreq.Count}"
            : "raw";
        var fineSig = BuildFinePhaseSignature(isFinePhaseActive, finePhaseViewState);
        var measurementSig = BuildMeasurementFingerprint(measurement);
        var safetySig = FormatSafetyKey(safetyKey);
        // Sample rate has no decimals and delay has four, so inputs that differ only beyond these
        // precisions produce the same key. delayTrusted and exportMode are written through their
        // ToString.
        return $"{region.LowHz:0.###}-{region.HighHz:0.###}|{taps}|{sampleRateHz:0}|{delayMs:0.####}|{delayTrusted}|{freqSig}|{fineSig}|{measurementSig}|{exportMode}|{safetySig}";
    }

    /// <summary>
    /// A missing safe band becomes 0–0 Hz. Max boost and cut come from the limiter mode, so the key
    /// follows SafeFirCorrectionLimiter's values for that mode. The role string maps the technician
    /// and lab flags to one of four labels.
    /// </summary>
    public static SafetyCacheKey BuildSafetyKeyFromContext(FirExportSafetyContext context)
        => new(
            context.SafeBand?.SafeStartHz ?? 0,
            context.SafeBand?.SafeEndHz ?? 0,
            context.LimiterMode,
            SafeFirCorrectionLimiter.ResolveMaxBoostDb(context.LimiterMode),
            SafeFirCorrectionLimiter.ResolveMaxCutDb(context.LimiterMode),
            context.AcousticQualityKind.ToString(),
            context.IsTechnicianMode
                ? context.LabModeEnabled ? "TechnicianLab" : "Technician"
                : context.LabModeEnabled ? "OperatorLab" : "Operator",
            context.DriverRangeSource,
            $"{context.WaySourceKind}:{context.WayType}");

    /// <summary>
    /// A null measurement gives "meas:none". Otherwise a 17/31 polynomial hash is built over scalar
    /// fields and sampled spectrum points, inside unchecked so that overflow wraps instead of
    /// throwing.
    /// </summary>
    public static string BuildMeasurementFingerprint(SweepMeasurementResult? measurement)
    {
        if (measurement is null)
            return "meas:none";

        unchecked
        {
            var h = 17;
            h = h * 31 + measurement.SampleRate.GetHashCode();
            h = h * 31 + measurement.AlignmentCorrelation.GetHashCode();
            h = h * 31 + measurement.UsedSampleCount.GetHashCode();
            h = h * 31 + measurement.TotalMeasuredDelayMs.GetHashCode();
            var freq = measurement.FrequenciesHz;
            var mag = measurement.MagnitudeDb;
            var phase = measurement.PhaseRadians;
            // About 32 frequency points are sampled. For example, 1000 bins give step 31, so
            // indices 0, 31, … 992 are hashed (33 points); fewer than 32 bins give step 1, which
            // hashes every bin.
            var step = Math.Max(1, freq.Length / 32);
            for (var i = 0; i < freq.Length; i += step)
            {
                h = h * 31 + freq[i].GetHashCode();
                // Magnitude and phase arrays shorter than the frequency array add to the hash only
                // at indices they hold.
                if (i < mag.Length)
                    h = h * 31 + mag[i].GetHashCode();
                if (i < phase.Length)
                    h = h * 31 + phase[i].GetHashCode();
            }

            // X8 writes the int as eight hex digits, and negative hashes show in two's-complement
            // form.
            return $"meas:{h:X8}";
        }
    }

    /// <summary>
    /// Band edges use three decimals and boost and cut use one, so limits such as 6.04 and 6.0 dB
    /// give the same text.
    /// </summary>
    public static string FormatSafetyCacheKey(SafetyCacheKey safetyKey)
        => $"safe:{safetyKey.SafeBandStartHz:0.###}-{safetyKey.SafeBandEndHz:0.###}|lim:{safetyKey.LimiterMode}|b:{safetyKey.MaxBoostDb:0.#}|c:{safetyKey.MaxCutDb:0.#}|aq:{safetyKey.AcousticQualityState}|role:{safetyKey.ExportRole}|drv:{safetyKey.DriverRangeSource}|way:{safetyKey.WayTypeKey}";

    private static string FormatSafetyKey(SafetyCacheKey? safetyKey)
        => safetyKey is null ? "safe:default" : FormatSafetyCacheKey(safetyKey);

    public static string BuildFinePhaseSignature(
        bool isFinePhaseActive,
        FinePhaseViewState? finePhaseViewState)
    {
        // The fine-phase signature is "fine:off" when the flag is false, the state is null, or the
        // state has IsFineEnabled false. The view values only matter when all three allow it.
        if (!isFinePhaseActive
            || finePhaseViewState is null
            || !finePhaseViewState.IsFineEnabled)
            return "fine:off";

        var vs = finePhaseViewState;
        return $"fine:on|{vs.DelayUsedMs:0.####}|{vs.FineBandLowHz:0.###}-{vs.FineBandHighHz:0.###}|{vs.BaselineSlopeDegPerHz:0.######}|{vs.BaselineInterceptDeg:0.######}|{HashResidualPhase(vs.ResidualPhaseDegrees)}";
    }

    /// <summary>
    /// Every residual value is hashed, unlike the sampled measurement hash. An empty list gives
    /// "res:0".
    /// </summary>
    internal static string HashResidualPhase(IReadOnlyList<double> residualPhaseDegrees)
    {
        if (residualPhaseDegrees.Count == 0)
            return "res:0";

        unchecked
        {
            var h = 17;
            foreach (var v in residualPhaseDegrees)
                h = h * 31 + v.GetHashCode();
            return $"res:{h:X8}";
        }
    }

    /// <summary>
    /// As a record it compares by value over all nine fields, and FormatSafetyCacheKey renders each
    /// field into the key string.
    /// </summary>
    public sealed record SafetyCacheKey(
        double SafeBandStartHz,
        double SafeBandEndHz,
        SafeFirCorrectionLimiter.Mode LimiterMode,
        double MaxBoostDb,
        double MaxCutDb,
        string AcousticQualityState,
        string ExportRole,
        string DriverRangeSource,
        string WayTypeKey);
}
