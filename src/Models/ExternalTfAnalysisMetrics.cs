using System.Collections.Generic;

namespace MineLix.Models
{
    /// <summary>
    /// Thin container for already-computed metrics from the measurement loop.
    /// No recalculation is done here — callers (the ViewModel) supply existing values.
    /// </summary>
    public sealed class ExternalTfAnalysisMetrics
    {
        /// <summary>
        /// Values are stored exactly as the caller supplies them. Nothing here checks units or
        /// ranges.
        /// </summary>
        public double IrPeakDelayMs { get; init; }
        public double IrPeakLinear { get; init; }
        /// <summary>
        /// The em dash is the placeholder shown when no confidence label was supplied.
        /// </summary>
        public string IrPeakConfidenceLabel { get; init; } = "—";
        public int TfValidPointCount { get; init; }
        public double HfCoherenceMean { get; init; }
        public double AlignmentCorrelationAtForcedDelay { get; init; }
        /// <summary>NaN when not applicable; recommended path aligns REF and MIC before TF.</summary>
        public double PolarityAlignmentCorrelation { get; init; } = double.NaN;
        /// <summary>
        /// Null means not compared. RefVsGeneratedIsDiagnosticOnly defaults to true, marking these
        /// as diagnostic figures.
        /// </summary>
        public double? RefVsGeneratedSweep { get; init; }
        public double? MicVsGeneratedSweep { get; init; }
        /// <summary>Raw REF↔MIC correlation BEFORE any captured alignment (diagnostic only).</summary>
        public double? RawRefVsMicCorrelation { get; init; }
        /// <summary>
        /// The default assumes the captured REF↔MIC alignment was the delay source. Callers using
        /// another source have to overwrite it.
        /// </summary>
        public string DelaySourceLabel { get; init; } = "IR peak / GCC-PHAT (captured REF↔MIC alignment)";
        public bool RefVsGeneratedIsDiagnosticOnly { get; init; } = true;
        public bool IsAcousticTf { get; init; }
        /// <summary>
        /// Null when that peak was not reported. The two values can differ when the strongest peak
        /// is not the direct one.
        /// </summary>
        public double? DirectPeakDelayMs { get; init; }
        public double? StrongestPeakDelayMs { get; init; }
        public string? DelaySelectionReason { get; init; }
        public string? DelayTrustReason { get; init; }
        public string? MagnitudeNormalizationMode { get; init; }
        public string? SmoothingLabel { get; init; }

        /// <summary>Cross-loop Loop 29 trust tier label, e.g. <c>Strong</c>/<c>Moderate</c>/<c>Weak</c>/<c>NoEffect</c>.</summary>
        public string? DelayTrustLabel { get; init; }

        /// <summary>Loop 29 conservative lock tier (<see cref="DelayTrustTier"/>) as a label.</summary>
        public string? DelayLockStateLabel { get; init; }

        /// <summary>Loop 29 dynamics verdict — set when the mic gate is suspected to distort the IR.</summary>
        public bool GateDynamicsSuspected { get; init; }

        /// <summary>Loop 29 hold latch — true when the final delay came from the lock, not the live estimate.</summary>
        public bool HeldLastGoodDelay { get; init; }

        /// <summary>All sample-level candidates ranked by the Loop 29 tracker (for user log + parity tests).</summary>
        public IReadOnlyList<DelayCandidateEntry> DelayCandidates { get; init; }
            = System.Array.Empty<DelayCandidateEntry>();
    }
}
