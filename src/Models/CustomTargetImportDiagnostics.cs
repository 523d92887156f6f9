namespace MineLix.Models;

/// <summary>
/// Lightweight diagnostics about a custom target that has just been loaded.
/// Used to surface warnings when a target is clearly inappropriate
/// (e.g. full-range +dB/oct shelving applied to a VINYL reference system).
/// </summary>
public sealed class CustomTargetImportDiagnostics
{
    /// <summary>
    /// Required init members must be set by whoever creates this. Only QualityWarning may be left
    /// out, and then it stays null.
    /// </summary>
    public required int PointCount { get; init; }

    public required double MinHz { get; init; }

    public required double MaxHz { get; init; }

    /// <summary>
    /// Non-null when the target shape is physically unsuitable for this
    /// reference system. The UI may surface this as a status/toast message.
    /// </summary>
    public string? QualityWarning { get; init; }
}
