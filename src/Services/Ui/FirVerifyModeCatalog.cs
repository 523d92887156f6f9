using MineLix.Models;

namespace MineLix.Services.Ui;

/// <summary>
/// Phase 6B — UI catalog only. Scientific pass/validation logic stays in existing orchestrator/analyzer.
/// </summary>
public static class FirVerifyModeCatalog
{
    /// <summary>
    /// List order is the on-screen order, and only Standard is recommended. Subtitles state pass
    /// counts as text, so keep them in step with ResolvePassCount (1, 3, 5).
    /// </summary>
    public static IReadOnlyList<ModeOption> ExplicitModes { get; } =
    [
        new ModeOption(FirVerifyMode.Quick, "Quick Verify", "1 pass · low confidence", Recommended: false),
        new ModeOption(FirVerifyMode.Standard, "Standard Verify", "3 passes · recommended", Recommended: true),
        new ModeOption(FirVerifyMode.Confidence, "Confidence Verify", "5 passes · highest confidence", Recommended: false),
    ];

    /// <summary>Pass count only — UI/labels (0 for Cancel). Not a measurement algorithm change.</summary>
    public static int ResolvePassCount(FirVerifyMode mode) => mode switch
    {
        FirVerifyMode.Quick => 1,
        FirVerifyMode.Standard => 3,
        FirVerifyMode.Confidence => 5,
        _ => 0,
    };

    /// <summary>
    /// Pass index is 1-based, e.g. the second of three passes reads "Verify FIR Pass 2/3…".
    /// </summary>
    public static string FormatProgressLine(int passIndex, int requestedPasses) =>
        $"Verify FIR Pass {passIndex}/{requestedPasses}…";

    public sealed record ModeOption(
        FirVerifyMode Mode,
        string Title,
        string Subtitle,
        bool Recommended);
}
