namespace MineLix.Services.Ui;

/// <summary>Stable UI/report strings for polarity from acoustic transfer function (Noise Tf / Sweep).</summary>
public static class AcousticTfPolarityDetectionLabels
{
    /// <summary>
    /// These are const, so each caller copies the text at build time and edits need dependents
    /// rebuilt.
    /// </summary>
    public const string Title = "Acoustic TF Polarity Detection";

    public const string Tooltip =
        "Polarity is detected from acoustic transfer function / impulse response after delay compensation, not from standalone RTA magnitude.";

    /// <summary>Fixed header for plain-text measurement reports.</summary>
    public const string ReportSectionHeader = "--- Acoustic TF Polarity Detection ---";
}
