/*
 * Lists the Smart FIR workflow states in order: measurement, fine phase, region, FIR preview,
 * export, then verify.
 */
namespace MineLix.Models;

/// <summary>State of the Smart FIR workflow.</summary>
public enum SmartFirWorkflowState
{
    /// <summary>
    /// Idle is the zero value, so an unset state reads as idle.
    /// </summary>
    Idle,
    NeedMeasurement,
    MeasurementReady,
    NeedFinePhase,
    FinePhaseReady,
    NeedRegion,
    RegionSelected,
    FirPreviewReady,
    FirNearIdentity,
    FirMeaningfulReady,
    MagnitudeChanged,
    ExportedWaitingForDalvevo,
    VerifyRunning,
    VerifyInvalid,
    VerifyInconclusive,
    FirActivePhaseNotImproved,
    FirWorking
}
