/*
 * Produces the device label, alert titles, alert bodies and status-bar text for soundcard
 * disconnect and reconnect. ResolveActiveDeviceLabel picks the name that the Format methods then
 * place at the start of their text.
 */
namespace MineLix.Services.Ui;

/// <summary>Vietnamese alert copy for soundcard / I-O unplug and recovery.</summary>
public static class AudioIoAlertMessageHelper
{
    public static string ResolveActiveDeviceLabel(
        bool isSmaartAsioSetup,
        string? selectedAsioDriverName,
        string? wasapiOutputDisplayName)
    {
        // The ASIO driver name is used only in the ASIO setup and only when not blank; otherwise
        // the WASAPI output name, and "Soundcard" when both are blank. Chosen names are trimmed.
        if (isSmaartAsioSetup && !string.IsNullOrWhiteSpace(selectedAsioDriverName))
        {
            return selectedAsioDriverName.Trim();
        }

        if (!string.IsNullOrWhiteSpace(wasapiOutputDisplayName))
        {
            return wasapiOutputDisplayName.Trim();
        }

        return "Soundcard";
    }

    public static string FormatDisconnectedTitle() => "Soundcard bị rút ra";

    public static string FormatDisconnectedMessage(string deviceLabel, bool wasMeasuring)
    {
        // wasMeasuring picks between two bodies that share the first paragraph and differ only in
        // the second.
        if (!wasMeasuring)
        {
            return
                $"{deviceLabel} đã mất kết nối.\n\n" +
                "Input monitor đã dừng. Kiểm tra cáp, cắm lại soundcard, rồi đợi vài giây để I/O tự nhận lại.";
        }

        return
            $"{deviceLabel} đã mất kết nối.\n\n" +
            "Đo đã dừng. Kiểm tra cáp USB / Thunderbolt, cắm lại soundcard, rồi đợi vài giây để I/O tự nhận lại.";
    }

    public static string FormatReconnectedTitle() => "Soundcard đã cắm lại";

    public static string FormatReconnectedMessage(string deviceLabel)
    {
        return
            $"{deviceLabel} đã được nhận lại.\n\n" +
            "I/O sẵn sàng — có thể đo tiếp.";
    }

    public static string FormatStatusBarDisconnected(string deviceLabel) =>
        $"I/O · lỗi — {deviceLabel} bị rút ra";

    public static string FormatStatusBarReconnected(string deviceLabel) =>
        $"I/O · {deviceLabel} đã cắm lại — sẵn sàng";
}
