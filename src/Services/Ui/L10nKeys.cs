/*
 * Gives the phase-match status and toast texts fixed catalog keys. Each value comes from nameof,
 * so it is the identifier itself: callers pass a constant rather than a literal, and a misspelt
 * key fails to compile instead of finding no text.
 */
namespace MineLix.Services.Ui;

/// <summary>
/// Catalog keys for <see cref="Loc.T(string)"/>. Each constant holds its own name, the key used in
/// Resources/strings.*.json.
/// </summary>
public static class L10nKeys
{
    /// <summary>
    /// Renaming a constant also renames its key, so the matching entry in every strings.*.json has
    /// to be renamed with it.
    /// </summary>
    public const string PhaseMatch_AutoBand = nameof(PhaseMatch_AutoBand);
    public const string PhaseMatch_Status_CheckIo = nameof(PhaseMatch_Status_CheckIo);
    public const string PhaseMatch_Status_FailedCheckBand = nameof(PhaseMatch_Status_FailedCheckBand);
    public const string PhaseMatch_Status_FailedIncomplete = nameof(PhaseMatch_Status_FailedIncomplete);
    public const string PhaseMatch_Status_FailedMissingTraces = nameof(PhaseMatch_Status_FailedMissingTraces);
    public const string PhaseMatch_Status_FailedNoResult = nameof(PhaseMatch_Status_FailedNoResult);
    public const string PhaseMatch_Status_FailedOverlap = nameof(PhaseMatch_Status_FailedOverlap);
    public const string PhaseMatch_Status_FailedPrefix = nameof(PhaseMatch_Status_FailedPrefix);
    public const string PhaseMatch_Status_FailedTimeout = nameof(PhaseMatch_Status_FailedTimeout);
    public const string PhaseMatch_Status_FullCaptured = nameof(PhaseMatch_Status_FullCaptured);
    public const string PhaseMatch_Status_FullFailed = nameof(PhaseMatch_Status_FullFailed);
    public const string PhaseMatch_Status_Incomplete = nameof(PhaseMatch_Status_Incomplete);
    /// <summary>
    /// The Status_ and Toast_ prefixes keep this key and PhaseMatch_Toast_MeasureFullFirst apart,
    /// so each can hold its own text in the catalog.
    /// </summary>
    public const string PhaseMatch_Status_MeasureFullFirst = nameof(PhaseMatch_Status_MeasureFullFirst);
    public const string PhaseMatch_Status_MeasureSubFirst = nameof(PhaseMatch_Status_MeasureSubFirst);
    public const string PhaseMatch_Status_MeasuringFull = nameof(PhaseMatch_Status_MeasuringFull);
    public const string PhaseMatch_Status_MeasuringSub = nameof(PhaseMatch_Status_MeasuringSub);
    public const string PhaseMatch_Status_OverlayPreviewFailed = nameof(PhaseMatch_Status_OverlayPreviewFailed);
    public const string PhaseMatch_Status_SubCapturedAnalyzing = nameof(PhaseMatch_Status_SubCapturedAnalyzing);
    public const string PhaseMatch_Status_SubFailed = nameof(PhaseMatch_Status_SubFailed);
    public const string PhaseMatch_Status_WaitGate = nameof(PhaseMatch_Status_WaitGate);
    /// <summary>
    /// The order of these constants has no effect on lookup; a new key only needs a unique name and
    /// an entry in each catalog.
    /// </summary>
    public const string PhaseMatch_Toast_Copied = nameof(PhaseMatch_Toast_Copied);
    public const string PhaseMatch_Toast_CopyFailed = nameof(PhaseMatch_Toast_CopyFailed);
    public const string PhaseMatch_Toast_MeasureFullFirst = nameof(PhaseMatch_Toast_MeasureFullFirst);
    public const string PhaseMatch_Toast_MeasureSubFirst = nameof(PhaseMatch_Toast_MeasureSubFirst);
}
