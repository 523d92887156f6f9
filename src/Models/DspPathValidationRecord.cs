using System;

namespace MineLix.Models
{
    /// <summary>
    /// Loop 37 — persisted summary of a Step 1 (RealDeviceSweep) DSP/PA path
    /// validation. Captures the operator-visible inputs (debug WAV folder) plus the
    /// derived metrics (REF↔MIC alignment correlation, TF valid point count, IR peak
    /// delay, HF coherence, IO fingerprint, gate tier) so <see cref="GalbevelLog"/> can
    /// embed a paste-ready analyzer command in its summary and so subsequent loops
    /// can decide whether to escalate <see cref="ValidationStatusKind"/>.
    /// </summary>
    public sealed class DspPathValidationRecord
    {
        /// <summary>
        /// Properties are settable so the record can be filled in as each metric becomes available.
        /// A null metric means it was not measured, which is not the same as a measured zero.
        /// </summary>
        public ValidationStatusKind Status { get; set; }
        public DateTimeOffset? ValidatedAtUtc { get; set; }
        public MeasurementIoFingerprint? IoFingerprint { get; set; }
        /// <summary>
        /// Correlation of each captured channel against the generated sweep. Null when that channel
        /// was not compared.
        /// </summary>
        public double? RefVsGeneratedSweep { get; set; }
        public double? MicVsGeneratedSweep { get; set; }
        public int? TfValidPointCount { get; set; }
        public double? IrPeakDelayMs { get; set; }
        public double? HfCoherenceMean { get; set; }
        public string? IrPeakConfidenceLabel { get; set; }
        public string? VerdictSummary { get; set; }
        public string? FailureDetail { get; set; }
        /// <summary>
        /// Not nullable. An unset record reports the enum's default member, not "no tier".
        /// </summary>
        public MeasurementFirGateTier GateTier { get; set; }
    }

    /// <summary>
    /// Loop 40 — persisted summary of the electrical loopback (Step 0) DSP/PA path
    /// validation. Step 0 uses a passthrough DSP graph (no sweep, no TF) so its
    /// observable artefacts differ from
    /// <see cref="DspPathValidationRecord"/>: it has REF/MIC RMS, alignment
    /// correlation, total delay in ms, and HF coherence — but no IR peak delay,
    /// TF valid point count, or gate tier (no FIR is built during this step).
    /// </summary>
    public sealed class ElectricalLoopbackValidationRecord
    {
        /// <summary>
        /// No IR peak delay, TF point count or gate tier here: Step 0 builds no FIR.
        /// </summary>
        public ValidationStatusKind Status { get; set; }
        public DateTimeOffset? ValidatedAtUtc { get; set; }
        public MeasurementIoFingerprint? IoFingerprint { get; set; }
        /// <summary>
        /// RMS levels are kept as preformatted text, so numeric comparisons need parsing first.
        /// </summary>
        public string? RefRmsDbfs { get; set; }
        public string? MicRmsDbfs { get; set; }
        public double? AlignmentCorrelation { get; set; }
        public double? TotalDelayMs { get; set; }
        public double? HfCoherenceMean { get; set; }
        public string? VerdictSummary { get; set; }
    }
}
