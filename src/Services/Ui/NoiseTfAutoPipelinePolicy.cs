using System.Collections.Generic;
using System.Globalization;
using MineLix.Models;

namespace MineLix.Services.Ui;

/// <summary>
/// One-click AUTO for Noise TF (Validate → Find → Insert → Fine → Re-check): step records and the
/// summary card the panel binds to. Pure, no UI types.
/// </summary>
public static class NoiseTfAutoPipelinePolicy
{
    public const string CompleteTitle = "AUTO COMPLETE";
    public const string IncompleteTitle = "AUTO INCOMPLETE";
    public const string FailedTitle = "AUTO FAILED";

    public enum StepKind
    {
        Validate,
        Find,
        Insert,
        Fine,
        Recheck,
        Done
    }

    public enum StepOutcome
    {
        Ok,
        Skipped,
        Failed
    }

    public readonly record struct StepResult(StepKind Kind, StepOutcome Outcome, string Detail);

    /// <summary>Summary card of the last AUTO run; <see cref="Empty"/> hides it.</summary>
    public sealed record CompleteSnapshot(
        bool IsVisible,
        bool IsReady,
        string Title,
        string DelayText,
        string FineText,
        string ResidualText,
        string ConfidenceText,
        string ReadyText,
        string StatusDetail,
        IReadOnlyList<StepResult> Steps);

    public static CompleteSnapshot Empty { get; } =
        new(false, false, "", "--", "--", "--", "--", "", "", []);

    /// <summary>
    /// A run that ended with a delay in effect. <paramref name="ok"/> false still shows the delay,
    /// marked not ready.
    /// </summary>
    public static CompleteSnapshot BuildComplete(
        bool ok,
        double delayMs,
        double fineDeltaMs,
        double residualDeg,
        int? confidencePercent,
        string statusDetail,
        IReadOnlyList<StepResult> steps)
        => new(
            IsVisible: true,
            IsReady: ok,
            Title: ok ? CompleteTitle : IncompleteTitle,
            DelayText: FormatDelayMs(delayMs),
            FineText: FormatFineMs(fineDeltaMs),
            ResidualText: FormatResidualDeg(residualDeg),
            ConfidenceText: FormatConfidence(confidencePercent),
            ReadyText: ok ? "READY" : "NOT READY",
            StatusDetail: statusDetail ?? "",
            Steps: [.. steps]);

    /// <summary>A run that stopped before any delay was in effect.</summary>
    public static CompleteSnapshot BuildFailed(string message, IReadOnlyList<StepResult> steps)
        => new(
            IsVisible: true,
            IsReady: false,
            Title: FailedTitle,
            DelayText: "--",
            FineText: "--",
            ResidualText: "--",
            ConfidenceText: "--",
            ReadyText: "NOT READY",
            StatusDetail: message ?? "",
            Steps: [.. steps]);

    /// <summary>
    /// The re-check passes when Fine applied or converged and the residual is finite and at most
    /// <paramref name="maxResidualDeg"/> (inclusive).
    /// </summary>
    public static bool IsRecheckReady(NoiseTfFineRunStatus fineStatus, double residualDeg, double maxResidualDeg)
        => fineStatus is NoiseTfFineRunStatus.Applied or NoiseTfFineRunStatus.Converged
           && double.IsFinite(residualDeg)
           && residualDeg <= maxResidualDeg;

    /// <summary>For example 3.25 gives "3.3°"; a non-finite residual gives "--".</summary>
    public static string FormatResidualDeg(double residualDeg)
        => double.IsFinite(residualDeg)
            ? string.Create(CultureInfo.InvariantCulture, $"{residualDeg:0.0}°")
            : "--";

    private static string FormatDelayMs(double delayMs)
        => double.IsFinite(delayMs)
            ? string.Create(CultureInfo.InvariantCulture, $"{delayMs:0.00} ms")
            : "--";

    private static string FormatFineMs(double fineMs)
        => double.IsFinite(fineMs)
            ? string.Create(CultureInfo.InvariantCulture, $"{fineMs:+0.00;-0.00;0.00} ms")
            : "--";

    private static string FormatConfidence(int? percent)
        => percent is { } p
            ? string.Create(CultureInfo.InvariantCulture, $"Confidence {p}%")
            : "Confidence --";
}
