/*
 * Turns free-text failure reasons, in English or Vietnamese phrases, into a short stage label. It
 * lower-cases the text and tests substring groups in a fixed order, so the first matching group
 * wins. IsCorrelationQualityFailure repeats the delay-finder test on its own.
 */
namespace MineLix.Services.Ui;

/// <summary>Maps deconv/ingest failure text to operator-friendly stage labels.</summary>
public static class AnalysisFailureStageClassifier
{
    /// <summary>
    /// Order matters: "correlation timed out" yields "Timed out", not "Delay finder". Blank input
    /// gives "Analysis", and text matching no group falls back to "Deconvolution".
    /// </summary>
    public static string Classify(string? failureReason)
    {
        if (string.IsNullOrWhiteSpace(failureReason))
        {
            return "Analysis";
        }

        var t = failureReason.ToLowerInvariant();
        if (t.Contains("timed out") || t.Contains("timeout") || t.Contains("quá lâu"))
        {
            return "Timed out";
        }

        if (t.Contains("cancel"))
        {
            return "Cancelled";
        }

        if (t.Contains("sample rate")
            || t.Contains("buffer")
            || t.Contains("kênh")
            || t.Contains("channel")
            || t.Contains("chưa đủ dữ liệu thu"))
        {
            return "Capture";
        }

        if (t.Contains("correl") || t.Contains("tương quan") || t.Contains("căn chỉnh"))
        {
            return "Delay finder";
        }

        if (t.Contains("deconv"))
        {
            return "Deconvolution";
        }

        if (t.Contains("phổ") || t.Contains("magnitude") || t.Contains("sàn") || t.Contains("response")
            || t.Contains("đáp tuyến") || t.Contains("snr"))
        {
            return "Response build";
        }

        if (t.Contains("plot") || t.Contains("chart"))
        {
            return "Plot update";
        }

        return "Deconvolution";
    }

    /// <summary>
    /// Uses the same three phrases as the "Delay finder" branch but skips the earlier checks. A
    /// timeout message that mentions correlation therefore returns true here.
    /// </summary>
    public static bool IsCorrelationQualityFailure(string? failureReason)
    {
        if (string.IsNullOrWhiteSpace(failureReason))
        {
            return false;
        }

        var t = failureReason.ToLowerInvariant();
        return t.Contains("correl") || t.Contains("tương quan") || t.Contains("căn chỉnh");
    }
}
