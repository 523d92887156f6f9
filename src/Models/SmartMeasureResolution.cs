/*
 * Holds the result of resolving a measurement profile into an analysis mode, plus a set of context
 * flags with a combined lock check.
 */
namespace MineLix.Models;

/// <summary>Preflight result for Smart Auto — maps UI selection to a stable analysis profile.</summary>
public sealed class SmartMeasureResolution
{
    public required SweepTestMeasurementMode SelectedProfile { get; init; }

    public required SmartMeasureDetectedKind DetectedKind { get; init; }

    public required SweepTestMeasurementMode FinalAnalysisMode { get; init; }

    public required MeasureRunIntent RunIntent { get; init; }

    public required string DetectedLabel { get; init; }

    public string OverrideReason { get; init; }

    /// <summary>
    /// True for SmartAuto, or whenever the final mode differs from the selected profile's default
    /// mapping. For example, selecting ElectricalLoopback with a final mode of NormalRoomMic gives
    /// true.
    /// </summary>
    public bool ProfileOverriddenByAuto =>
        SelectedProfile == SweepTestMeasurementMode.SmartAuto
        || FinalAnalysisMode != MapProfileToAnalysisMode(SelectedProfile);

    /// <summary>
    /// ElectricalLoopback and ExternalTfDsp map to themselves; every other profile, SmartAuto
    /// included, maps to NormalRoomMic.
    /// </summary>
    public static SweepTestMeasurementMode MapProfileToAnalysisMode(SweepTestMeasurementMode profile)
    {
        return profile switch
        {
            SweepTestMeasurementMode.SmartAuto => SweepTestMeasurementMode.NormalRoomMic,
            SweepTestMeasurementMode.ElectricalLoopback => SweepTestMeasurementMode.ElectricalLoopback,
            SweepTestMeasurementMode.ExternalTfDsp => SweepTestMeasurementMode.ExternalTfDsp,
            _ => SweepTestMeasurementMode.NormalRoomMic
        };
    }
}

public sealed class SmartMeasureResolveContext
{
    public static SmartMeasureResolveContext Empty { get; } = new();

    public bool ExternalTfRequested { get; init; }

    public bool CheckIoPass { get; init; }

    public bool FingerprintMatch { get; init; }

    /// <summary>
    /// True only when all three flags are set.
    /// </summary>
    public bool CheckIoFingerprintLockActive => ExternalTfRequested && CheckIoPass && FingerprintMatch;
}
