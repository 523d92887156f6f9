/*
 * Holds one parametric EQ filter as display data that does not change after construction. The
 * constructor takes the raw values once and builds every formatted string a view binds to, so
 * nothing is formatted again later. A null reason or safety warning becomes an empty string.
 */
namespace MineLix.ViewModels;

public sealed class AutoEqPeqFilterRowViewModel
{
    public AutoEqPeqFilterRowViewModel(
        int index,
        bool enabled,
        string type,
        double frequencyHz,
        double q,
        double gainDb,
        string? reason,
        string? safetyWarning)
    {
        Index = index;
        Enabled = enabled;
        Type = type;
        FrequencyHz = frequencyHz;
        Q = q;
        GainDb = gainDb;
        Reason = reason ?? string.Empty;
        SafetyWarning = safetyWarning ?? string.Empty;
        EnabledText = enabled ? "Yes" : "No";
        FrequencyText = $"{frequencyHz:0} Hz";
        // The three format sections cover positive, negative and zero values, so 3.2 gives "+3.2
        // dB", -1.5 gives "-1.5 dB" and 0 gives "0.0 dB".
        GainText = $"{gainDb:+0.0;-0.0;0.0} dB";
        // Shows up to two decimals and drops trailing zeros, so 0.707 gives "0.71" and 2 gives
        // "2".
        QText = $"{q:0.##}";
        DisplayLine = $"#{index} {type} {frequencyHz:0} Hz · Q {q:0.##} · {gainDb:+0.0;-0.0;0.0} dB";
        // A warning is appended only when a reason exists. A warning with no reason leaves
        // DetailLine null and is reached only through SafetyWarning and ShowSafetyWarning.
        DetailLine = string.IsNullOrWhiteSpace(reason)
            ? null
            : reason + (string.IsNullOrWhiteSpace(safetyWarning) ? string.Empty : " · " + safetyWarning);
    }

    public int Index { get; }
    public bool Enabled { get; }
    public string EnabledText { get; }
    public string Type { get; }
    public double FrequencyHz { get; }
    public string FrequencyText { get; }
    public double Q { get; }
    public string QText { get; }
    public double GainDb { get; }
    public string GainText { get; }
    public string Reason { get; }
    public string SafetyWarning { get; }
    public string DisplayLine { get; }
    public string? DetailLine { get; }
    public bool ShowDetail => !string.IsNullOrWhiteSpace(DetailLine);
    public bool ShowSafetyWarning => !string.IsNullOrWhiteSpace(SafetyWarning);
}
