using System;
using System.Collections.Generic;
using MineLix.Services.Analysis;
using MineLix.Services.Ui;

namespace MineLix.Models;

/// <summary>
/// Summarises every safety/provenance gate evaluated before an FIR is exported.
/// Populated by the VM export services and recorded into <see cref="FirExportTransactionResult"/>.
/// </summary>
public sealed class FirExportSafetyContext
{
    /// <summary>
    /// Either this flag or LabModeEnabled is enough to make AllowsLabExportDespiteDelayUntrusted
    /// true.
    /// </summary>
    public bool IsTechnicianMode { get; init; }
    public bool LabModeEnabled { get; init; }
    public AcousticResponseQualityGateHelper.QualityKind AcousticQualityKind { get; init; }
    public string? AcousticQualityFailureReason { get; init; }
    public IReadOnlyList<string> AcousticQualityWarnings { get; init; } = Array.Empty<string>();
    public bool IrPeakUnstable { get; init; }
    public string? IrPeakBlockReason { get; init; }
    public SafeFirBandResolver.Result SafeBand { get; init; }

    /// <summary>Provenance of the driver-aware official correction frequency range.</summary>
    public string DriverRangeSource { get; init; } = "default";

    public SafeFirCorrectionLimiter.Mode LimiterMode { get; init; }
    public string? DriverProfileNote { get; init; }
    public FirPreRingingGuard.PreRingingRiskLevel PreRingingRisk { get; init; }
    public FirSpeakerWayType WayType { get; init; }
    public FirWaySourceKind WaySourceKind { get; init; }
    public string? WaySafeRangeSource { get; init; }
    public string? SubLatencyStatusLine { get; init; }
    public bool SubLinearPhaseOfficialBlocked { get; init; }
    public MeasuredPolarityReport? MeasuredPolarity { get; init; }
    /// <summary>
    /// Defaults to false, so a context that omits it reports no polarity change.
    /// </summary>
    public bool PolarityChangedSinceLastStable { get; init; }

    /// <summary>Lab exports bypass acoustic / danger gating but keep fingerprint stamping.</summary>
    public bool AllowsLabExportDespiteDelayUntrusted =>
        IsTechnicianMode || LabModeEnabled;

    /// <summary>
    /// Builds a new instance on every access with all gates at their defaults. Technician and lab
    /// modes are off, so the lab bypass is false.
    /// </summary>
    public static FirExportSafetyContext OperatorDefault => new();
}
