namespace MineLix.Models;

/// <summary>
/// Committed display delay for the <b>Ref. reposition (FIR)</b> row = inserted base +
/// fine correction already baked into the next FIR design. Event markers / timeline use
/// this — not raw found delay — so markers match the design that will be applied.
///
/// <para>
/// Only the <b>committed</b> part is shown in <c>PhaseDelayDisplay</c>. A <b>preview</b> field
/// (<see cref="FinePreviewCorrectionMs"/>) exists for line slides but is
/// <b>not</b> applied until Apply and Design sends it to the backend and clears preview.
/// </para>
/// </summary>
public sealed class PhaseDelayDisplayState
{
    /// <summary>Manual Ref. reposition field (or accepted candidate when nothing typed yet).</summary>
    public double BaseDelayMs { get; init; }

    /// <summary>
    /// Fine correction physically baked into the last committed FIR design
    /// (compensation-convention mapped, clamped). Zero when never designed from this measurement.
    /// </summary>
    public double AppliedFineCorrectionMs { get; init; }

    /// <summary>
    /// Slide preview only — never added to <see cref="CommittedDisplayDelayMs"/> so the number
    /// can't claim the next Apply position before it is on the REF/SIM row.
    /// </summary>
    public double FinePreviewCorrectionMs { get; init; }

    /// <summary>
    /// True when the last committed insert came from a validated trusted fine-alignment operation.
    /// FIR design may physically use that residual, but timeline must still draw the parent
    /// base + found delay as authority — never an independent marker.
    /// </summary>
    public bool AppliedFineWasTrusted { get; init; }

    /// <summary>
    /// True when <see cref="FinePreviewCorrectionMs"/> is a Phase Align preview (post-eqMagInvert)
    /// whose correction is applied directly to insert positions.
    /// </summary>
    public bool PreviewUsesInternalUnwrap { get; init; }

    /// <summary>
    /// Committed position after the last FIR design: base + fine: the number that shows
    /// in the Ref positioning row and drives kept/disabled event markers and timeline.
    /// </summary>
    public double CommittedDisplayDelayMs => BaseDelayMs + AppliedFineCorrectionMs;

    /// <summary>
    /// Committed + live mouse preview. Used only for QA/diagnostics — never fed to
    /// <c>onPositionChanged</c> or <c>RefreshDelayPositionTimeline</c> (would move inserts before Apply).
    /// </summary>
    public double TotalDisplayDelayMs =>
        CommittedDisplayDelayMs + (HasFinePreview ? FinePreviewCorrectionMs : 0d);

    /// <summary>
    /// Gates the preview: a nonzero FinePreviewCorrectionMs is ignored by TotalDisplayDelayMs
    /// unless this is true. Example: base 148.0, applied fine 0.25 and preview 0.5 give a committed
    /// value of 148.25. The total is 148.75 with the flag set and 148.25 without it.
    /// CommittedDisplayDelayMs never includes the preview either way.
    /// </summary>
    public bool HasFinePreview { get; init; }
}
