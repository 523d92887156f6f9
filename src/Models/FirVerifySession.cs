namespace MineLix.Models;

/// <summary>
/// Holds the opt-in FIR Verify (beta) state across measurement/load boundaries.
/// Not populated unless the user explicitly arms verify mode.
/// </summary>
public sealed class FirVerifySession
{
    public required FirVerifySnapshot Before { get; init; }
    public required string ExportedFirPath { get; init; }
    public required FirVerifyExportMode ExportMode { get; init; }
    /// <summary>
    /// Defaults to true.
    /// </summary>
    public bool ExpectPhaseImprovement { get; init; } = true;
    /// <summary>
    /// Only the latest results can change. The before snapshot, FIR path and export mode stay fixed
    /// for the session.
    /// </summary>
    public FirVerifyResult? LastResult { get; set; }
    public FirVerifyMultiPassResult? LastMultiPassResult { get; set; }
}
