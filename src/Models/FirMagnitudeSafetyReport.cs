using System.Collections.Generic;

namespace MineLix.Models;

/// <summary>
/// Result of evaluating the magnitude-side safety of an exported FIR.
/// All metrics are computed only over the active measurement region so
/// rumble and HF hash outside the trust range cannot trip the gate.
/// </summary>
public sealed class FirMagnitudeSafetyReport
{
    /// <summary>
    /// Parallel arrays: index i of each one describes the same frequency point.
    /// </summary>
    public required double[] FrequenciesHz { get; init; }
    public required double[] MagnitudeDb { get; init; }
    public required double[] PhaseDegrees { get; init; }

    /// <summary>
    /// Bounds of the active region. The *InRegion metrics use only points inside it; the *Fullband
    /// metrics use the whole grid.
    /// </summary>
    public required double RegionLowHz { get; init; }
    public required double RegionHighHz { get; init; }

    public double AvgMagnitudeDbInRegion { get; init; }

    public double MaxBoostDbInRegion { get; init; }
    public double MaxCutDbInRegion { get; init; }
    public double RipplePeakToPeakDbInRegion { get; init; }
    public double MaxBoostDbFullband { get; init; }
    public double MaxCutDbFullband { get; init; }

    /// <summary>
    /// These flags default to false, as do OfficialSafe, LabOnly and DangerousPreview. A report
    /// built without them is therefore never official-safe.
    /// </summary>
    public bool HasDeepNotch { get; init; }
    public bool HasHighFrequencyRollOff { get; init; }

    /// <summary>True when the result is safe to ship as an official FIR.</summary>
    public bool OfficialSafe { get; init; }

    /// <summary>Lab fallback — limits were exceeded but the operator may continue (user-selected lab regions only).</summary>
    public bool LabOnly { get; init; }

    /// <summary>Operator chose manual override outside the hard cap — preview only, export blocked.</summary>
    public bool DangerousPreview { get; init; }

    /// <summary>
    /// Peak absolute deviation from the identity response (0 dB) inside the
    /// active region, in dB. Positive by construction. Loop 25 OneClick /
    /// SmartAuto gating uses this rather than <c>MaxBoostDb - MaxCutDb</c>: a
    /// smooth DC level offset across the region (e.g. a reference-vs-mic loudness
    /// skew) is correctable by the software gain stage and should not read as
    /// frequency-shape deviation. The FIR Quality panel still uses the peak-to-peak
    /// ripple metric for "flatness", preserving Loop 23 intent.
    /// </summary>
    public double MaxAbsDeviationFromIdentityDbInRegion { get; init; }

    /// <summary>
    /// Peak absolute deviation from the identity response (0 dB) over the
    /// full 20 Hz..20 kHz band, in dB. Used to decide whether the FIR would
    /// distort content well outside the trusted measurement region. Like the
    /// in-region metric this is a true deviation magnitude (peak ± around 0 dB),
    /// not boost-&#8722;cut.
    /// </summary>
    public double MaxAbsDeviationFromIdentityDbFullband { get; init; }

    /// <summary>Identity rehearsal passed when true (magnitude ≤0.05 dB, phase ≤0.5° inside band).</summary>
    public bool IdentityParityPass { get; init; } = true;

    /// <summary>
    /// Empty by default, while IdentityParityPass defaults to true. A report that never ran the
    /// rehearsal therefore reads as passed.
    /// </summary>
    public string IdentityParitySummaryLine { get; init; } = string.Empty;

    /// <summary>Why identity parity blocked (empty when <see cref="IdentityParityPass"/> is true).</summary>
    public string IdentityParityBlockReason { get; init; } = string.Empty;

    /// <summary>
    /// Required, so a producer must supply a list even when there are no warnings.
    /// </summary>
    public required IReadOnlyList<string> Warnings { get; init; }
}
