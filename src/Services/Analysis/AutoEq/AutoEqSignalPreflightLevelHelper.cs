/*
 * Scales and formats AutoEQ preflight levels for meters, status text and logs. It reuses the
 * evaluator's RMS windows and clipping test so live readouts agree with the final verdict.
 * ClassifyLiveChannel gives a quick per-block meter state, MapChannelStatus turns a finished
 * channel status into the same states, and InferLiveToneDetected is a lenient tone check; the rest
 * is plain formatting.
 */
using System.Globalization;
using MineLix.Models.AutoEq;
using MineLix.Services.Audio;

namespace MineLix.Services.Analysis.AutoEq;

/// <summary>
/// UI/logging helpers for AutoEQ preflight — RMS/Peak driven, BandPower is diagnostics only.
/// </summary>
public static class AutoEqSignalPreflightLevelHelper
{
    /// <summary>
    /// -60 dBFS is also where ClassifyLiveChannel treats a channel as silent, and -6 equals the
    /// evaluator's peak clip threshold.
    /// </summary>
    public const double MeterFloorDbFs = -60.0;
    public const double MeterCeilDbFs = -6.0;

    public const string WiringHintText =
        "• OUT tone → speaker / processor input\n" +
        "• REF input must receive the same 1 kHz tone\n" +
        "• MIC input must hear tone from the speaker\n" +
        "• If REF Low: check loopback / ref gain / ref channel\n" +
        "• If MIC Low: check mic gain / phantom / mic channel";

    /// <summary>
    /// Linear meter fill: -33 dBFS gives 27/54 = 0.5, anything under -60 gives 0, anything over -6
    /// gives 1, and NaN or infinity gives 0.
    /// </summary>
    public static double NormalizeLevel(double rmsDbFs)
    {
        if (!double.IsFinite(rmsDbFs))
            return 0;
        return Math.Clamp((rmsDbFs - MeterFloorDbFs) / (MeterCeilDbFs - MeterFloorDbFs), 0, 1);
    }

    /// <summary>
    /// Prints whole-dB bounds from the evaluator constants, e.g. "OK: -35 to -12 dBFS" for REF.
    /// </summary>
    public static string FormatOkRangeLine(bool isReference) =>
        isReference
            ? $"OK: {AutoEqSignalPreflightEvaluator.RefMinRmsDbFs:0} to {AutoEqSignalPreflightEvaluator.RefMaxRmsDbFs:0} dBFS"
            : $"OK: {AutoEqSignalPreflightEvaluator.MicMinRmsDbFs:0} to {AutoEqSignalPreflightEvaluator.MicMaxRmsDbFs:0} dBFS";

    public static string FormatLevelDetailLine(double rmsDbFs, double peakDbFs) =>
        FormatLevelDetailLineForOperator(
            rmsDbFs,
            peakDbFs,
            AutoEqOperatorLevelDisplayContext.Default);

    /// <summary>RMS/Peak line with "Waiting for tone...", "—", or "No valid signal" when appropriate.</summary>
    public static string FormatLevelDetailLineForOperator(
        double rmsDbFs,
        double peakDbFs,
        AutoEqOperatorLevelDisplayContext context) =>
        $"RMS {FormatOperatorLevelDisplay(rmsDbFs, context)} / Peak {FormatOperatorLevelDisplay(peakDbFs, context)}";

    /// <summary>
    /// Finite values print with one decimal. For non-finite values the first match wins: a busy
    /// preflight shows the waiting text, and an internal reference on the REF channel or no attempt
    /// yet shows a dash. Only an attempted preflight reports no valid signal.
    /// </summary>
    public static string FormatOperatorLevelDisplay(
        double dbFs,
        AutoEqOperatorLevelDisplayContext? context = null)
    {
        if (double.IsFinite(dbFs))
            return $"{dbFs:0.0} dBFS";

        var ctx = context ?? AutoEqOperatorLevelDisplayContext.Default;
        if (ctx.IsPreflightBusy)
            return "Waiting for tone...";
        if (ctx.RefIsInternal && ctx.IsReferenceChannel)
            return "—";
        if (!ctx.PreflightAttempted)
            return "—";
        return "No valid signal";
    }

    public static string FormatToneDetectedLine(bool micTone, bool refTone) =>
        $"Tone detected: MIC {(micTone ? "Yes" : "No")} / REF {(refTone ? "Yes" : "No")}";

    public static string FormatLiveStabilityLine(double micScore, double refScore) =>
        $"Stability: MIC {FormatScore(micScore)} / REF {FormatScore(refScore)}";

    public static string FormatLiveLogLine(
        double micRms,
        double micPeak,
        double refRms,
        double refPeak,
        bool micTone,
        bool refTone) =>
        $"AutoEQ_PREFLIGHT_LIVE micRms={FormatDb(micRms)} micPeak={FormatDb(micPeak)} " +
        $"refRms={FormatDb(refRms)} refPeak={FormatDb(refPeak)} " +
        $"micTone={(micTone ? 1 : 0)} refTone={(refTone ? 1 : 0)}";

    /// <summary>
    /// Non-finite levels print as a dash and non-finite scores as 0, so every key always has a
    /// value.
    /// </summary>
    public static string FormatResultLogLine(AutoEqSignalPreflightResult result) =>
        $"AutoEQ_PREFLIGHT_RESULT micStatus={result.MicStatus} refStatus={result.RefStatus} " +
        $"micRms={FormatDb(result.MicRmsDbFs)} refRms={FormatDb(result.RefRmsDbFs)} " +
        $"micStab={FormatScore(result.MicToneStabilityScore)} refStab={FormatScore(result.RefToneStabilityScore)}";

    /// <summary>
    /// The four failure statuses collapse to Fail; unlisted values fall back to NotTested.
    /// </summary>
    public static AutoEqSignalPreflightMeterState MapChannelStatus(AutoEqSignalChannelStatus status) =>
        status switch
        {
            AutoEqSignalChannelStatus.Ok => AutoEqSignalPreflightMeterState.Ok,
            AutoEqSignalChannelStatus.Low => AutoEqSignalPreflightMeterState.Low,
            AutoEqSignalChannelStatus.NotTested => AutoEqSignalPreflightMeterState.NotTested,
            AutoEqSignalChannelStatus.Missing or AutoEqSignalChannelStatus.Clipping or
                AutoEqSignalChannelStatus.Unstable or AutoEqSignalChannelStatus.WrongTone =>
                AutoEqSignalPreflightMeterState.Fail,
            _ => AutoEqSignalPreflightMeterState.NotTested
        };

    /// <summary>Quick meter classification from live block metrics (no BandPower gating).</summary>
    public static AutoEqSignalPreflightMeterState ClassifyLiveChannel(
        double rmsDbFs,
        double peakDbFs,
        float peakAbsLinear,
        bool toneDetected,
        bool isReference)
    {
        // IsClipping reads only the two peak fields; the RMS and tone values set here do not
        // affect it.
        if (AutoEqSignalPreflightEvaluator.IsClipping(new AutoEqSignalPreflightChannelMetrics
            {
                RmsDbFs = rmsDbFs,
                PeakDbFs = peakDbFs,
                PeakAbsLinear = peakAbsLinear,
                ToneDetected = toneDetected,
            }))
        {
            return AutoEqSignalPreflightMeterState.Fail;
        }

        // There is no wrong-tone or stability check here, and silence, no tone and over-range RMS
        // all share Fail instead of having separate states.
        if (!toneDetected || !double.IsFinite(rmsDbFs) || rmsDbFs <= MeterFloorDbFs)
            return AutoEqSignalPreflightMeterState.Fail;

        var minRms = isReference
            ? AutoEqSignalPreflightEvaluator.RefMinRmsDbFs
            : AutoEqSignalPreflightEvaluator.MicMinRmsDbFs;
        var maxRms = isReference
            ? AutoEqSignalPreflightEvaluator.RefMaxRmsDbFs
            : AutoEqSignalPreflightEvaluator.MicMaxRmsDbFs;

        // Example for REF: -40 dBFS reads Low, -10 reads Fail and -20 reads Ok.
        if (rmsDbFs < minRms)
            return AutoEqSignalPreflightMeterState.Low;
        if (rmsDbFs > maxRms)
            return AutoEqSignalPreflightMeterState.Fail;
        return AutoEqSignalPreflightMeterState.Ok;
    }

    /// <summary>Relaxed tone presence for idle warm-up (REF Pass gate).</summary>
    public static bool InferLiveToneDetected(
        IReadOnlyList<double> rmsSamples,
        ReadOnlySpan<float> waveform,
        int sampleRate,
        double targetHz)
    {
        // The tone test needs at least a tenth of a second of waveform, e.g. 4800 samples at 48
        // kHz. It passes on a target component of -55 dBFS or more.
        if (!waveform.IsEmpty && waveform.Length >= sampleRate / 10)
        {
            var power = AutoEqSignalPreflightToneAnalyzer.MeasureTonePowerDbFs(waveform, sampleRate, targetHz);
            if (double.IsFinite(power) && power >= AutoEqSignalPreflightToneAnalyzer.MinToneDetectDbFs)
                return true;
        }

        if (rmsSamples.Count < 1)
            return false;

        // The fallback ignores pitch: the mean of the finite RMS readings must exceed -60 dBFS.
        // With no finite readings, the -infinity default makes the mean non-finite and the method
        // returns false.
        var average = rmsSamples.Where(double.IsFinite).DefaultIfEmpty(double.NegativeInfinity).Average();
        return double.IsFinite(average) && average > MeterFloorDbFs;
    }

    private static string FormatDb(double db) =>
        double.IsFinite(db) ? db.ToString("0.0", CultureInfo.InvariantCulture) : "—";

    /// <summary>
    /// Scores print as whole numbers; a non-finite score shows 0.
    /// </summary>
    private static string FormatScore(double score) =>
        double.IsFinite(score) ? score.ToString("0", CultureInfo.InvariantCulture) : "0";
}
