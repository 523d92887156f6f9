using System;
using System.Collections.Generic;

namespace MineLix.Models
{
    /// <summary>
    /// Per-evaluation verdict from <see cref="MineLix.Services.Analysis.DelayLockTracker"/>.
    /// The verdict tells the export service whether it may include phase compensation,
    /// trim the correction strength, or downgrade into a magnitude-only preview.
    /// </summary>
    public sealed class DelayLockDecision
    {
        /// <summary>
        /// Export-side choice for this evaluation. Whether phase-derived corrections may use the
        /// delay is decided separately by DelayTrustedForTf.
        /// </summary>
        public DelayLockAction Action { get; init; }

        /// <summary>Current trusted / candidate / fallback delay (ms) the export path should use.</summary>
        public double EffectiveDelayMs { get; init; }

        /// <summary>Sample version of <see cref="EffectiveDelayMs"/> for downstream all-pass design.</summary>
        public int EffectiveDelaySamples { get; init; }

        /// <summary>Correlation used to choose <see cref="EffectiveDelayMs"/>.</summary>
        public double EffectiveCorrelation { get; init; }

        /// <summary>
        /// Trust tier behind the effective delay. LockStateLabel carries the same idea as text for
        /// logs.
        /// </summary>
        public DelayTrustTier Tier { get; init; }

        /// <summary>Snapshot of the ranked candidate list used to make this decision (for the user log).</summary>
        public IReadOnlyList<DelayCandidateEntry> Candidates { get; init; } = Array.Empty<DelayCandidateEntry>();

        /// <summary>
        /// Has no initializer, unlike LockStateLabel, so a decision built without it holds null.
        /// </summary>
        public string Reason { get; init; }

        /// <summary>
        /// Whether <see cref="EffectiveDelayMs"/> may drive phase-derived corrections (all-pass delay,
        /// DALVEVO Phase / delay baked into FIR). When false the user is "magnitude-only preview".
        /// </summary>
        public bool DelayTrustedForTf { get; init; }

        /// <summary>True when the export path detected mic-gate dynamics and overrode the per-run path.</summary>
        public bool GateDynamicsSuspected { get; init; }

        /// <summary>
        /// Defaults to "untrusted", so a decision built without an explicit label never reads as
        /// locked.
        /// </summary>
        public string LockStateLabel { get; init; } = "untrusted";
    }
}
