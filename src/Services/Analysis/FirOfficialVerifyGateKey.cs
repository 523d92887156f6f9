/*
 * Immutable set of inputs that an official verification is bound to. BuildGateKey fills it,
 * KeysMatch compares part of it, and ExportMode defaults to PhaseOnlySafe.
 */
using MineLix.Models;

namespace MineLix.Services.Analysis;

public sealed record FirOfficialVerifyGateKey(
    string MeasurementFingerprint,
    string PlanSafetyKey,
    double SafeBandStartHz,
    double SafeBandEndHz,
    int Taps,
    double SampleRateHz,
    SafeFirCorrectionLimiter.Mode LimiterMode,
    string AcousticQualityState,
    string DelayTrustState,
    double RegionLowHz,
    double RegionHighHz,
    double TargetPhaseDegrees,
    string ExportRole,
    string DriverRangeSource,
    string FinePhaseSignature,
    PhaseFirExportMode ExportMode = PhaseFirExportMode.PhaseOnlySafe);
