/*
 * Produces the user-facing update status texts, in Vietnamese, from check outcomes and failure
 * codes.
 */
namespace MineLix.Services.Update;

public static class UpdateStatusMessages
{
    public const string NotChecked = "Chưa kiểm tra cập nhật.";
    public const string Checking = "Đang kiểm tra cập nhật...";

    public static string Latest() => "Bạn đang dùng bản mới nhất.";

    public static string Available(string latestVersion) => $"Có bản cập nhật mới: {latestVersion}";

    public static string Error(string reason) => $"Không kiểm tra được cập nhật: {reason}";

    /// <summary>
    /// Known failure codes map to fixed texts and null or empty maps to a generic unknown-error
    /// text. Codes starting with http_ become an HTTP error that names the suffix, so http_503
    /// gives HTTP 503, and anything else is shown as given. The null case is matched first, so
    /// reason is non-null in the http_ arm.
    /// </summary>
    public static string DescribeFailure(string? reason) =>
        reason switch
        {
            "manifest_404" => "Không tìm thấy update.json trên server. Kiểm tra đường dẫn update.",
            "download_404" => "File setup không tồn tại trên server hoặc sai tên file.",
            "empty_manifest" => "Manifest trống hoặc không đọc được.",
            "invalid_json" => "Manifest không hợp lệ (JSON lỗi).",
            "timeout" => "Hết thời gian chờ khi kiểm tra cập nhật.",
            "network" => "Không có kết nối mạng hoặc máy chủ không phản hồi.",
            "product_mismatch" => "Manifest không khớp sản phẩm của bản cài đặt.",
            "channel_mismatch" => "Manifest không khớp kênh cập nhật của bản cài đặt.",
            null or "" => "Lỗi không xác định.",
            _ when reason.StartsWith("http_", StringComparison.Ordinal) =>
                "Máy chủ trả về lỗi HTTP " + reason["http_".Length..] + ".",
            _ => reason
        };

    public static string FormatLastChecked(DateTimeOffset? utc)
    {
        if (!utc.HasValue)
        {
            return "Chưa kiểm tra";
        }

        // Converts to the machine's local time before formatting with a fixed year-month-day
        // pattern.
        return utc.Value.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss");
    }

    public static string BuildStatusMessage(
        UpdateCheckStatus status,
        string? failureReason,
        string? latestVersion,
        string? downloadProbeError)
    {
        // A download probe error overrides the check status, even when an update is available.
        if (!string.IsNullOrWhiteSpace(downloadProbeError))
        {
            return Error(DescribeFailure(downloadProbeError));
        }

        return status switch
        {
            UpdateCheckStatus.Available when !string.IsNullOrWhiteSpace(latestVersion) =>
                Available(latestVersion),
            UpdateCheckStatus.UpToDate => Latest(),
            UpdateCheckStatus.Failed => Error(DescribeFailure(failureReason)),
            UpdateCheckStatus.ProductMismatch => Error(DescribeFailure("product_mismatch")),
            UpdateCheckStatus.ChannelMismatch => Error(DescribeFailure("channel_mismatch")),
            _ => NotChecked
        };
    }
}
