/*
 * Builds the text shown in I/O channel dropdowns, compact routing summaries and log lines, and
 * holds fixed tooltip and validation messages. Every label turns a zero-based channel index into a
 * one-based number. WASAPI labels also add Left/Right to the first two channels. The Build methods
 * fill a list of labels from a channel count, so the list position matches the channel index
 * passed to the Format methods.
 */
namespace MineLix.Services.Ui;

/// <summary>
/// CX3 — Beta I/O: ASIO/WASAPI dropdown labels and REF routing hint (Phase 7A).
/// Labels mirror <c>NativeAsioContext.GetChannelInfo</c> / device catalog indices.
/// </summary>
public static class IoChannelLabelHelper
{
    /// <summary>
    /// These are fixed strings that are never combined with channel data. Callers choose between
    /// the REF text and the dry-loopback texts.
    /// </summary>
    public const string RefTooltipVi =
        "REF là tín hiệu tham chiếu. Nối từ Output/Loopback về Input REF. " +
        "REF chuẩn để đo TF phải là dry loopback trước DSP/filter. " +
        "Nếu REF lấy sau DSP, HPF/EQ/crossover có thể bị triệt tiêu.";

    public const string RefTfDryLoopbackTooltipVi =
        "REF chuẩn để đo TF phải là dry loopback trước DSP/filter. " +
        "Nếu REF lấy sau DSP, HPF/EQ/crossover có thể bị triệt tiêu.";

    public const string RefTfDryLoopbackTooltipEn =
        "REF for TF should be a dry loopback before DSP/filter. " +
        "If REF is taken after DSP, HPF/EQ/crossover can cancel out.";

    public const string MicTooltipVi =
        "MIC là tín hiệu đo từ micro.";

    public const string OutTooltipVi =
        "OUT là kênh phát tone/sweep ra hệ thống.";

    public const string WasapiStereoUncertaintyTooltipVi =
        "WASAPI phụ thuộc thiết bị có xuất đủ 2 channel stereo. Đo TF chuẩn nên dùng ASIO nếu có.";

    public const string DuplicateRefMicMessageVi = "REF và MIC không được trùng kênh.";

    public const string InsufficientInputChannelsMessageVi =
        "Thiết bị input chỉ có 1 kênh, không đủ REF + MIC.";

    // ---------- ASIO (physical channel index) ----------

    public static string FormatAsioChannelLabel(string prefix, int index) =>
        $"{prefix} {index + 1}";

    /// <summary>
    /// The short form drops the space: prefix "IN" with index 0 gives "IN1", while the label form
    /// gives "IN 1".
    /// </summary>
    public static string FormatAsioChannelShort(string prefix, int index) =>
        $"{prefix}{index + 1}";

    // ---------- WASAPI roles ----------

    public static string FormatWasapiInputLabel(int index, bool stereoCapable) =>
        stereoCapable
            ? index switch
            {
                0 => "IN 1 / Left",
                1 => "IN 2 / Right",
                _ => $"IN {index + 1}",
            }
            : $"IN {index + 1}";

    /// <summary>
    /// Unlike the input formatter, output labels always mark indices 0 and 1 as Left and Right,
    /// with no stereo flag to turn this off.
    /// </summary>
    public static string FormatWasapiOutputLabel(int index) =>
        index switch
        {
            0 => "OUT 1 / Left",
            1 => "OUT 2 / Right",
            _ => $"OUT {index + 1}",
        };

    /// <summary>
    /// This mirrors FormatWasapiInputLabel in compact form. When the device is not stereo-capable,
    /// index 0 gives "In1" with no side suffix.
    /// </summary>
    public static string FormatWasapiInputShort(int index, bool stereoCapable) =>
        stereoCapable
            ? index switch
            {
                0 => "In1/L",
                1 => "In2/R",
                _ => $"In{index + 1}",
            }
            : $"In{index + 1}";

    /// <summary>
    /// The result is a plain "role: label" pair, for example "REF: IN 2".
    /// </summary>
    public static string FormatRoleLine(string role, string channelLabel) =>
        role + ": " + channelLabel;

    /// <summary>
    /// The compact form is meant for a status line, and the log form below drops the prefix and
    /// bullets. Both take short labels the caller has already formatted.
    /// </summary>
    public static string FormatBetaIoRoutingCompact(string refShort, string micShort, string outShort) =>
        $"Routing: REF {refShort} • MIC {micShort} • OUT {outShort}";

    public static string FormatBetaIoRoutingLog(string refShort, string micShort, string outShort) =>
        $"REF {refShort}, MIC {micShort}, OUT {outShort}";

    /// <summary>
    /// The count is clamped into 1..clampMax. With the default of 8, maxChannels 0 yields one label
    /// and 20 yields eight, so an empty device still gets one entry.
    /// </summary>
    public static IReadOnlyList<string> BuildAsioChannelLabels(string prefix, int maxChannels, int clampMax = 8)
    {
        var max = Math.Clamp(maxChannels, 1, clampMax);
        var items = new string[max];
        for (var i = 0; i < max; i++)
            items[i] = FormatAsioChannelLabel(prefix, i);
        return items;
    }

    public static IReadOnlyList<string> BuildWasapiInputLabels(int channelCount, bool stereoCapable, int clampMax = 8)
    {
        // Zero or negative counts become one label, and 12 becomes 8. The Math.Max and the Clamp
        // lower bound both guard the low end.
        var max = Math.Clamp(Math.Max(channelCount, 1), 1, clampMax);
        var items = new string[max];
        for (var i = 0; i < max; i++)
            items[i] = FormatWasapiInputLabel(i, stereoCapable);
        return items;
    }

    public static IReadOnlyList<string> BuildWasapiOutputLabels(int channelCount, int clampMax = 8)
    {
        // Output lists follow the same clamping as input lists, so a 2-channel device yields "OUT
        // 1 / Left" and "OUT 2 / Right".
        var max = Math.Clamp(Math.Max(channelCount, 1), 1, clampMax);
        var items = new string[max];
        for (var i = 0; i < max; i++)
            items[i] = FormatWasapiOutputLabel(i);
        return items;
    }
}
