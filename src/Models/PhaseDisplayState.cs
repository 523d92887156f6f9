namespace MineLix.Models;

/// <summary>One rendered phase point with its fade opacity and visibility.</summary>
public readonly struct PhaseDisplayPoint
{
    public PhaseDisplayPoint(double frequencyHz, double phaseDegrees, double opacity, bool visible)
    {
        FrequencyHz = frequencyHz;
        PhaseDegrees = phaseDegrees;
        Opacity = opacity;
        Visible = visible;
    }

    public double FrequencyHz { get; }
    public double PhaseDegrees { get; }
    public double Opacity { get; }
    public bool Visible { get; }
}

/// <summary>
/// Session-owned mutable state for the Phase display hysteresis filter.
/// Owned by MainWindow; passed by reference into PhaseDisplay.BuildAndFilter.
/// All arrays are rebuilt on band-edge change (ApplyBandEdges increments BandEdgesVersion);
/// within one version, filter integrates frame-to-frame.
/// </summary>
public sealed class PhaseDisplayState
{
    /// <summary>
    /// Parallel per-bin arrays. After EnsureCapacity their length equals Capacity; before it, and
    /// after Reset, they are empty.
    /// </summary>
    public bool[] Visible { get; private set; } = Array.Empty<bool>();
    public int[] LowStreak { get; private set; } = Array.Empty<int>();
    public int[] HighStreak { get; private set; } = Array.Empty<int>();
    public double[] HeldPhaseDegrees { get; private set; } = Array.Empty<double>();

    /// <summary>Last time this bin passed coherence; <0 or very old → fade instead of hard hide.</summary>
    public long[] LastValidTicks { get; private set; } = Array.Empty<long>();

    /// <summary>Human-readable staleness hint rendered under the chart.</summary>
    public string StatusLine { get; set; } = "";

    /// <summary>Chart series opacity for fade-to-nothing when disabled/stale too long.</summary>
    public double SeriesOpacity { get; set; } = 1.0;

    /// <summary>
    /// Initial stable band is 30 to 180 Hz. A NaN centroid means no centroid has been set yet.
    /// </summary>
    public double StableBandLoHz { get; set; } = 30d;
    public double StableBandHiHz { get; set; } = 180d;
    public double StableCentroidHz { get; set; } = double.NaN;
    public double StableBandwidthOctaves { get; set; }

    /// <summary>
    /// Stream-only profile/display tag — <b>never</b> used as live vs offline plot selector.
    /// Playback path uses <see cref="NoiseTfSnapshot.DisplayRevision"/> on the viewed snapshot.
    /// </summary>
    public long DisplayGenerationId { get; set; }
    public PhaseDisplaySourceKind StableSourceKind { get; set; }
    public long LastProfileCommitTicks { get; set; }

    /// <summary>Profile change timestamp (separate from held-phase cadence).</summary>
    public long PendingSinceTicks { get; set; }

    public PhaseDisplaySourceKind PendingSourceKind { get; set; }
    public double PendingLoHz { get; set; }
    public double PendingHiHz { get; set; }
    public double PendingCentroidHz { get; set; }
    public double PendingBandwidthOctaves { get; set; }

    /// <summary>Equal ref/SIM with inverted mapping — latch instead of trusting π jitter.</summary>
    public bool PolarityInvertedLatched { get; set; }

    /// <summary>
    /// n &lt;= 0 leaves the existing arrays untouched. An unchanged n returns early, so per-frame
    /// calls keep streaks and held phase. Any size change reallocates and discards all per-bin
    /// history.
    /// </summary>
    public void EnsureCapacity(int n)
    {
        if (n <= 0)
        {
            return;
        }

        if (Capacity == n && Visible.Length == n && HeldPhaseDegrees.Length == n)
        {
            return;
        }

        Capacity = n;
        Visible = new bool[n];
        LowStreak = new int[n];
        HighStreak = new int[n];
        HeldPhaseDegrees = new double[n];
        LastValidTicks = new long[n];
        for (int i = 0; i < n; i++)
        {
            // NaN marks "no phase held"; the freshly allocated zeros would otherwise read as a
            // real 0 degrees.
            HeldPhaseDegrees[i] = double.NaN;
            LastValidTicks[i] = 0L;
        }
    }

    /// <summary>
    /// Keeps array sizes, the band profile and DisplayGenerationId. Only per-bin history, opacity,
    /// status and the polarity latch are cleared. With seedVisible true every bin starts shown.
    /// With Capacity 0 the loop does nothing.
    /// </summary>
    public void ResetRenderCachesForSourceChange(bool seedVisible = false)
    {
        for (int i = 0; i < Capacity; i++)
        {
            Visible[i] = seedVisible;
            LowStreak[i] = 0;
            HighStreak[i] = 0;
            HeldPhaseDegrees[i] = double.NaN;
            LastValidTicks[i] = 0L;
        }

        SeriesOpacity = 1.0;
        StatusLine = "";
        PolarityInvertedLatched = false;
    }

    public int Capacity { get; private set; }

    /// <summary>Wipe arrays so the next pick allocates fresh (use sparingly — causes one cold frame).</summary>
    public void Reset()
    {
        // Restores the 30 to 180 Hz defaults used by the initializers. PendingLoHz, PendingHiHz,
        // PendingCentroidHz and PendingBandwidthOctaves keep their current values.
        Capacity = 0;
        Visible = Array.Empty<bool>();
        LowStreak = Array.Empty<int>();
        HighStreak = Array.Empty<int>();
        HeldPhaseDegrees = Array.Empty<double>();
        LastValidTicks = Array.Empty<long>();
        StatusLine = "";
        SeriesOpacity = 1.0;
        DisplayGenerationId = 0L;
        StableSourceKind = PhaseDisplaySourceKind.Unknown;
        StableBandLoHz = 30d;
        StableBandHiHz = 180d;
        StableCentroidHz = double.NaN;
        StableBandwidthOctaves = 0.0;
        LastProfileCommitTicks = 0L;
        PendingSourceKind = PhaseDisplaySourceKind.Unknown;
        PendingSinceTicks = 0L;
        PolarityInvertedLatched = false;
    }
}
