namespace MineLix.Models;

/// <summary>
/// Reference trace for Phase Align preview — live Noise TF, a saved snapshot, or null (unset).
/// Adjusted trace may be any of these options (not tied to the current Phase Source toggle).
/// </summary>
/// <param name="Key">
/// Stable trace key: <see cref="LiveKey"/> for the live TF, or the snapshot id's
/// <see cref="Guid.ToString(string)"/> with format "N" for a saved snapshot.
/// Safe for serialization and for lookups into <see cref="PhaseAlignPreviewState"/>.
/// </param>
public readonly record struct PhaseAlignTraceId(string Key)
{
    public const string LiveKey = "live";

    public static PhaseAlignTraceId Live { get; } = new(LiveKey);

    /// <summary>
    /// Format "N" gives 32 hex digits with no hyphens, so a snapshot key never equals "live" and
    /// TryGetSnapshotId parses it back.
    /// </summary>
    public static PhaseAlignTraceId Snapshot(Guid id) => new(id.ToString("N"));

    /// <summary>
    /// Ordinal comparison, so "Live" or "LIVE" does not count as the live key.
    /// </summary>
    public bool IsLive => string.Equals(Key, LiveKey, StringComparison.Ordinal);

    /// <summary>
    /// Only the exact 32-digit "N" form parses; the live key returns false.
    /// </summary>
    public bool TryGetSnapshotId(out Guid id) => Guid.TryParseExact(Key, "N", out id);

    public override string ToString() => Key;
}

/// <summary>
/// Preview-only Phase Align state — never applied to backend FIR/REW.
/// Delay sign convention matches manual row delay: positive = delay the adjusted trace's source audio.
///
/// <para><b>Delay magnitude</b> is stored <b>per adjusted trace</b> (see <see cref="GetPreviewDelayMs"/> /
/// <see cref="SetPreviewDelayMs"/>) so switching the adjusted trace into view shows that
/// trace's own fine-tune instead of inheriting the previous trace's delay.
/// Polarity is a single shared flag — the invert toggle stays global by design.</para>
/// </summary>
public sealed class PhaseAlignPreviewState
{
    public PhaseAlignTraceId? ReferenceTraceId { get; set; }

    public PhaseAlignTraceId? AdjustedTraceId { get; set; }

    /// <summary>
    /// Per-trace preview delay keyed by the stable <see cref="PhaseAlignTraceId.Key"/> string.
    /// Missing entries read as 0 ms. Private so all reads/writes go through the accessors.
    /// </summary>
    private readonly Dictionary<string, double> _previewDelayByTrace =
        new(StringComparer.Ordinal);

    /// <summary>
    /// Returns the preview delay (ms) for the given trace, or 0 when nothing has been
    /// dialed in yet on that trace. Non-finite saved values are treated as 0.
    /// </summary>
    public double GetPreviewDelayMs(PhaseAlignTraceId traceId)
    {
        // NaN or infinity written through SetPreviewDelayMs stays in the dictionary but reads back
        // as 0 here.
        if (_previewDelayByTrace.TryGetValue(traceId.Key, out double ms) && double.IsFinite(ms))
        {
            return ms;
        }

        return 0d;
    }

    /// <summary>
    /// Stores the preview delay (ms) for the given trace. Zero is stored explicitly —
    /// this makes zeroing one trace distinguishable from "never touched".
    /// </summary>
    public void SetPreviewDelayMs(PhaseAlignTraceId traceId, double delayMs)
    {
        // No validation on write; non-finite values are stored as given and only filtered on read.
        _previewDelayByTrace[traceId.Key] = delayMs;
    }

    /// <summary>
    /// Zeroes the preview for one trace (e.g. Reset on the adjusted trace) or the whole
    /// session (trace == null). Both forms also clear the shared polarity flag.
    /// </summary>
    public void ResetPreview(PhaseAlignTraceId? traceId = null)
    {
        // Removing the entry returns the trace to "never touched", which differs from storing 0.
        // Polarity is shared, so resetting any single trace also clears it for every trace.
        if (traceId is { } id)
        {
            _previewDelayByTrace.Remove(id.Key);
            PreviewInvertPolarity = false;
            return;
        }

        _previewDelayByTrace.Clear();
        PreviewInvertPolarity = false;
    }

    /// <summary>
    /// Clears everything: per-trace delays, the shared polarity flag, and both trace
    /// selections. Used on close / reset to "off" so the next open starts fresh.
    /// </summary>
    public void Clear()
    {
        // Unlike ResetPreview, this also drops both selections, so IsActive becomes false.
        // AnchorFrequencyHz is kept.
        _previewDelayByTrace.Clear();
        ReferenceTraceId = null;
        AdjustedTraceId = null;
        PreviewInvertPolarity = false;
    }

    /// <summary>
    /// Depends only on the adjusted trace; a reference selection alone does not activate the
    /// preview.
    /// </summary>
    public bool IsActive => AdjustedTraceId.HasValue;

    /// <summary>
    /// Shared across traces by design (a polarity flip is a physical fact about the
    /// adjusted measurement's source, not a per-trace fine-tune artefact) —
    /// cleared by <see cref="ResetPreview"/> and <see cref="Clear"/>.
    /// </summary>
    public bool PreviewInvertPolarity { get; set; }

    /// <summary>Log anchor for line alignment, default 80 Hz.</summary>
    public double AnchorFrequencyHz { get; set; } = 80.0;
}
