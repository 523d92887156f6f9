namespace MineLix.Models;

/// <summary>
/// Runtime-only delay confidence meter state for Noise Cable Test.
/// Not persisted to AppSettings.
/// </summary>
public sealed class DelayConfidenceState
{
    /// <summary>Current frame / stabilization confidence (0..1); NaN when unknown.</summary>
    public double Instant01 { get; set; } = double.NaN;

    /// <summary>Stable delay lock health (0..1); NaN when unknown.</summary>
    public double Stable01 { get; set; } = double.NaN;

    /// <summary>Finalized analysis confidence (0..1); valid only when <see cref="HasLockedResult"/>.</summary>
    public double LockedResult01 { get; set; } = double.NaN;

    /// <summary>True after a full analysis snapshot updates <see cref="LockedResult01"/>.</summary>
    public bool HasLockedResult { get; set; }

    /// <summary>
    /// The locked result wins only when it is both flagged and finite. Otherwise this falls back to
    /// Stable01, which may itself be NaN. Instant01 is never shown here.
    /// </summary>
    public double Display01
    {
        get
        {
            if (HasLockedResult && double.IsFinite(LockedResult01))
            {
                return LockedResult01;
            }

            return Stable01;
        }
    }

    /// <summary>
    /// Clears only the live meters, so a locked result survives while live frames keep arriving.
    /// </summary>
    public void ClearLive()
    {
        Instant01 = double.NaN;
        Stable01 = double.NaN;
    }

    public void ClearLocked()
    {
        LockedResult01 = double.NaN;
        HasLockedResult = false;
    }

    public void Reset()
    {
        ClearLive();
        ClearLocked();
    }
}
