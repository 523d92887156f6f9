using System;

namespace MineLix.Models
{
    /// <summary>
    /// Loop 31 / Block D — snapshot of a measurement captured at a governed DSP/PA path
    /// validation step. Baselines are keyed by <see cref="Mode"/>, <see cref="Device"/>
    /// and <see cref="SampleRate"/> so a regression check only compares a measurement
    /// against a baseline of the SAME step (Step 0 vs Step 1). Cross-step delay/magnitude
    /// differences are expected (Step 0/Step 1 change DSP/PA/export routing vs a direct
    /// loopback) and are NOT flagged as regressions.
    /// </summary>
    public sealed class DspPaPathValidationBaseline
    {
        /// <summary>
        /// Step, Mode, Device and SampleRate together pick the comparable baseline. A different
        /// step is expected to differ in delay and magnitude.
        /// </summary>
        public DspPaValidationStepKind Step { get; init; }
        public string Mode { get; init; } = string.Empty;
        public string Device { get; init; } = string.Empty;
        public int SampleRate { get; init; }
        public int FftSize { get; init; }
        public double DelayMs { get; init; }
        public double Correlation { get; init; }
        public double Coherence { get; init; }
        /// <summary>
        /// Capture time in UTC, not the time of comparison.
        /// </summary>
        public DateTimeOffset TimestampUtc { get; init; }
    }
}
