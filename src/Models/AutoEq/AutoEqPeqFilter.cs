using System;

namespace MineLix.Models.AutoEq;

/// <summary>
/// A single advisory/manual PEQ filter proposed or imported by the AutoEq assistant.
/// </summary>
public sealed record AutoEqPeqFilter
{
    public int Index { get; init; }

    public bool Enabled { get; init; } = true;

    public AutoEqPeqFilterType Type { get; init; }

    public double FrequencyHz { get; init; }

    public double Q { get; init; }

    /// <summary>
    /// Gain in dB.
    /// </summary>
    public double GainDb { get; init; }

    public string Reason { get; init; }

    public string SourceBand { get; init; }

    /// <summary>
    /// A gain of exactly 0 dB makes both IsBoost and IsCut false, so a flat filter counts as
    /// neither.
    /// </summary>
    public bool IsBoost => GainDb > 0;

    public bool IsCut => GainDb < 0;

    public string SafetyWarning { get; init; }
}
