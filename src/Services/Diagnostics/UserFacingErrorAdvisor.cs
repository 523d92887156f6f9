/*
 * Builds bilingual user-facing error records, each pairing a code and severity with Vietnamese and
 * English title, message and recovery action, plus an optional technical detail. The builders are
 * static factories with no shared state, so no call order is required, and each call stamps its
 * record with DateTime.UtcNow at construction time, not when it is shown or logged. Most builders
 * use fixed text. BuildCheckIoFailed and BuildFeatureDisabledInBeta splice in caller text, and
 * BuildCheckIoInProgress reuses BuildCheckIoFailed. Codes are grouped by an area prefix but are
 * not unique: three builders share BETA-001.
 */
namespace MineLix.Services.Diagnostics;

using MineLix.Models;

/// <summary>
/// Maps technical diagnostics (health checks, gate results, loopback verdict, export/import
/// failures) into friendly user-facing messages with recovery actions. Pure logic — callers
/// decide which message surfaces in UI and when to log it via
/// <see cref="UserFacingErrorLogFormatter"/>.
/// </summary>
public static class UserFacingErrorAdvisor
{
    /// <summary>
    /// Fixed-text Error under CHECK-IO-001. The technicalDetail is stored unchanged, and when it is
    /// null the log formatter writes an empty detail="" field.
    /// </summary>
    public static UserFacingError BuildCheckIoRequired(string? technicalDetail = null) =>
        new(
            Code: "CHECK-IO-001",
            Severity: UserFacingErrorSeverity.Error,
            TitleVi: "Cần Check I/O trước khi đo",
            MessageVi: "Vui lòng bấm Check I/O trước khi đo để xác nhận MIC / REF / OUT.",
            ActionVi: "Bấm Check I/O. Khi MIC / REF / OUT đều OK, hãy đo lại.",
            TitleEn: "Check I/O required before measuring",
            MessageEn: "Please run Check I/O before measuring to verify MIC / REF / OUT.",
            ActionEn: "Run Check I/O. When MIC / REF / OUT are OK, measure again.",
            TechnicalDetail: technicalDetail,
            DateTime.UtcNow);

    /// <summary>
    /// Same CHECK-IO family as the required case but only a Warning. The text asks for a repeat
    /// Check I/O rather than a first one, and code 002 versus 001 tells the two cases apart in
    /// logs.
    /// </summary>
    public static UserFacingError BuildRoutingChanged(string? technicalDetail = null) =>
        new(
            Code: "CHECK-IO-002",
            Severity: UserFacingErrorSeverity.Warning,
            TitleVi: "I/O đã thay đổi sau Check I/O",
            MessageVi: "I/O đã thay đổi sau lần Check I/O trước. Vui lòng bấm Check I/O lại trước khi đo.",
            ActionVi: "Bấm Check I/O lại trước khi đo sweep.",
            TitleEn: "I/O changed after Check I/O",
            MessageEn: "Audio I/O changed since the last Check I/O. Please run Check I/O again before measuring.",
            ActionEn: "Run Check I/O again before measuring.",
            TechnicalDetail: technicalDetail,
            DateTime.UtcNow);

    /// <summary>
    /// Each language falls back independently when its reason is null, empty or whitespace. For
    /// example, reasonVi "" with reasonEn "REF silent" keeps the default Vietnamese message but
    /// uses "REF silent" as the English one. Title and action stay fixed.
    /// </summary>
    public static UserFacingError BuildCheckIoFailed(string reasonVi, string reasonEn, string? technicalDetail = null) =>
        new(
            Code: "CHECK-IO-003",
            Severity: UserFacingErrorSeverity.Error,
            TitleVi: "Check I/O chưa đạt",
            MessageVi: string.IsNullOrWhiteSpace(reasonVi) ? "Check I/O chưa đạt. Vui lòng kiểm tra MIC / REF / OUT." : reasonVi,
            ActionVi: "Kiểm tra dây, gain và mapping kênh, rồi bấm Check I/O lại.",
            TitleEn: "Check I/O failed",
            MessageEn: string.IsNullOrWhiteSpace(reasonEn) ? "Check I/O did not pass. Please verify MIC / REF / OUT." : reasonEn,
            ActionEn: "Check cabling, gain, and channel mapping, then run Check I/O again.",
            TechnicalDetail: technicalDetail,
            DateTime.UtcNow);

    /// <summary>
    /// Delegates to BuildCheckIoFailed, so the record carries CHECK-IO-003, Error severity and the
    /// "failed" title and action. Only the two message texts show that the check is still running.
    /// </summary>
    public static UserFacingError BuildCheckIoInProgress(string? technicalDetail = null) =>
        BuildCheckIoFailed(
            reasonVi: "Check I/O đang chạy. Vui lòng chờ kiểm tra hoàn tất.",
            reasonEn: "Check I/O is running. Please wait until it completes.",
            technicalDetail: technicalDetail);

    /// <summary>
    /// Counterpart of BuildCheckIoInProgress: that builder speaks of Check I/O running, while this
    /// one speaks of a measurement running. It uses a different code family (SWEEP) and Warning
    /// rather than Error severity.
    /// </summary>
    public static UserFacingError BuildMeasurementInProgress(string? technicalDetail = null) =>
        new(
            Code: "SWEEP-001",
            Severity: UserFacingErrorSeverity.Warning,
            TitleVi: "Đang đo — vui lòng chờ",
            MessageVi: "Phần mềm đang chạy phép đo. Hãy chờ hoàn tất hoặc bấm Stop trước khi Check I/O.",
            ActionVi: "Chờ Measure hoàn tất hoặc bấm Stop, rồi chạy Check I/O.",
            TitleEn: "Measurement in progress",
            MessageEn: "A measurement is currently running. Please wait until it completes or press Stop before running Check I/O.",
            ActionEn: "Wait for Measure to finish or press Stop, then run Check I/O.",
            TechnicalDetail: technicalDetail,
            DateTime.UtcNow);

    /// <summary>
    /// The builder takes no channel arguments. Any channel indices reach the record only through
    /// technicalDetail, because the fixed text names no channel numbers.
    /// </summary>
    public static UserFacingError BuildMicRefSameChannel(string? technicalDetail = null) =>
        new(
            Code: "ROUTING-001",
            Severity: UserFacingErrorSeverity.Error,
            TitleVi: "MIC và REF trùng kênh",
            MessageVi: "MIC và REF đang chọn cùng một kênh input. Transfer function cần hai kênh riêng biệt.",
            ActionVi: "Chọn hai input khác nhau: một cho REF loopback, một cho MIC.",
            TitleEn: "MIC and REF on the same channel",
            MessageEn: "MIC and REF are assigned to the same input channel. Transfer function needs two separate inputs.",
            ActionEn: "Select two different inputs: one for REF loopback and one for MIC.",
            TechnicalDetail: technicalDetail,
            DateTime.UtcNow);

    /// <summary>
    /// Warning rather than Error, which sets it apart from EXPORT-002. Here no file operation was
    /// attempted, because there was nothing to write.
    /// </summary>
    public static UserFacingError BuildNoMeasurementToExport(string? technicalDetail = null) =>
        new(
            Code: "EXPORT-001",
            Severity: UserFacingErrorSeverity.Warning,
            TitleVi: "Chưa có dữ liệu đo để xuất",
            MessageVi: "Chưa có phép đo Sweep hợp lệ để xuất đáp tuyến/phase.",
            ActionVi: "Hãy bấm Measure trước, sau đó xuất lại.",
            TitleEn: "No measurement to export",
            MessageEn: "No valid sweep measurement is available for response/phase export.",
            ActionEn: "Run Measure first, then export again.",
            TechnicalDetail: technicalDetail,
            DateTime.UtcNow);

    /// <summary>
    /// Error for a failed write. If technicalDetail holds a Windows path such as C:\out\a.txt, the
    /// log formatter records it as C:/out/a.txt, because it rewrites backslashes.
    /// </summary>
    public static UserFacingError BuildCannotWriteExportFile(string? technicalDetail = null) =>
        new(
            Code: "EXPORT-002",
            Severity: UserFacingErrorSeverity.Error,
            TitleVi: "Không ghi được file export",
            MessageVi: "Phần mềm không thể ghi file vào vị trí đã chọn.",
            ActionVi: "Kiểm tra quyền thư mục, đóng file nếu đang mở trong phần mềm khác, rồi thử lại.",
            TitleEn: "Cannot write export file",
            MessageEn: "The app could not write the export file to the selected location.",
            ActionEn: "Check folder permissions, close the file if it is open in another app, then try again.",
            TechnicalDetail: technicalDetail,
            DateTime.UtcNow);

    /// <summary>
    /// Advisory Warning under EXPORT-003. It takes no point count, so the actual size of the file
    /// appears in the record only if the caller puts it in technicalDetail.
    /// </summary>
    public static UserFacingError BuildExportFileTooDenseForSmaartV9(string? technicalDetail = null) =>
        new(
            Code: "EXPORT-003",
            Severity: UserFacingErrorSeverity.Warning,
            TitleVi: "File full-resolution có thể quá dày cho Smaart V9",
            MessageVi: "File full-resolution có rất nhiều điểm và có thể làm Smaart V9 chậm hoặc treo.",
            ActionVi: "Nên dùng Smaart V9 Safe.",
            TitleEn: "Full-resolution export may be too dense for Smaart V9",
            MessageEn: "Full-resolution export contains many points and may make Smaart V9 slow or unresponsive.",
            ActionEn: "Use Smaart V9 Safe instead.",
            TechnicalDetail: technicalDetail,
            DateTime.UtcNow);

    /// <summary>
    /// The list of accepted formats is literal text here, not read from any parser, so it must be
    /// kept in step by hand if import support changes.
    /// </summary>
    public static UserFacingError BuildUnrecognizedTraceFormat(string? technicalDetail = null) =>
        new(
            Code: "IMPORT-001",
            Severity: UserFacingErrorSeverity.Error,
            TitleVi: "File không đúng định dạng",
            MessageVi: "File import không nhận dạng được theo định dạng Smaart ASCII / CSV / FRD / JSON.",
            ActionVi: "Chọn đúng file đáp tuyến/phase hoặc xuất lại từ Smaart theo định dạng ASCII/CSV.",
            TitleEn: "Unrecognized trace format",
            MessageEn: "The imported file is not recognized as Smaart ASCII / CSV / FRD / JSON.",
            ActionEn: "Choose a valid response/phase trace file or export again from Smaart as ASCII/CSV.",
            TechnicalDetail: technicalDetail,
            DateTime.UtcNow);

    /// <summary>
    /// Separate from IMPORT-001: it covers a file whose format was recognized but whose header
    /// lacks the Frequency, Magnitude or Phase columns. Those column names are literal text.
    /// </summary>
    public static UserFacingError BuildMissingRequiredColumns(string? technicalDetail = null) =>
        new(
            Code: "IMPORT-002",
            Severity: UserFacingErrorSeverity.Error,
            TitleVi: "File thiếu cột dữ liệu",
            MessageVi: "File import thiếu cột Frequency / Magnitude / Phase cần thiết.",
            ActionVi: "Kiểm tra header hoặc xuất lại file có đủ tần số, dB và phase.",
            TitleEn: "Missing required columns",
            MessageEn: "The imported file is missing required Frequency / Magnitude / Phase columns.",
            ActionEn: "Check the header or export a file containing frequency, dB and phase.",
            TechnicalDetail: technicalDetail,
            DateTime.UtcNow);

    /// <summary>
    /// Info severity under the shared BETA-001 code. Its Vietnamese title and action match the FIR
    /// builder's, so the formatted log lines of the two differ only in the detail field.
    /// </summary>
    public static UserFacingError BuildBetaPeqExportDisabled(string? technicalDetail = null) =>
        new(
            Code: "BETA-001",
            Severity: UserFacingErrorSeverity.Info,
            TitleVi: "Tính năng tắt trong bản Beta",
            MessageVi: "Auto EQ / PEQ Export đang tắt trong bản Beta.",
            ActionVi: "Dùng Export Sweep để xuất đáp tuyến/phase.",
            TitleEn: "Feature disabled in Beta",
            MessageEn: "Auto EQ / PEQ Export is disabled in the Beta build.",
            ActionEn: "Use Export Sweep to export response/phase traces.",
            TechnicalDetail: technicalDetail,
            DateTime.UtcNow);

    /// <summary>
    /// Differs from the PEQ builder only in MessageVi and MessageEn, and the log formatter writes
    /// neither field. Only the UI text or technicalDetail shows which export was refused.
    /// </summary>
    public static UserFacingError BuildBetaFirExportDisabled(string? technicalDetail = null) =>
        new(
            Code: "BETA-001",
            Severity: UserFacingErrorSeverity.Info,
            TitleVi: "Tính năng tắt trong bản Beta",
            MessageVi: "FIR Export đang tắt trong bản Beta.",
            ActionVi: "Dùng Export Sweep để xuất đáp tuyến/phase.",
            TitleEn: "Feature disabled in Beta",
            MessageEn: "FIR Export is disabled in the Beta build.",
            ActionEn: "Use Export Sweep to export response/phase traces.",
            TechnicalDetail: technicalDetail,
            DateTime.UtcNow);

    /// <summary>
    /// Generic form of the BETA-001 records. Besides the spliced label, its action text differs
    /// from the PEQ and FIR builders: it points to the sweep measurement and trace export workflow,
    /// not to Export Sweep by name.
    /// </summary>
    public static UserFacingError BuildFeatureDisabledInBeta(string featureName, string? technicalDetail = null)
    {
        // Blank or whitespace names fall back to the English "This feature", which also goes into
        // the Vietnamese message. Other names are trimmed, so "  FIR Export " yields "FIR Export
        // is disabled…".
        var label = string.IsNullOrWhiteSpace(featureName) ? "This feature" : featureName.Trim();
        // A block body is needed only for the label local. The record shape matches the
        // expression-bodied builders, including the positional DateTime.UtcNow timestamp.
        return new UserFacingError(
            Code: "BETA-001",
            Severity: UserFacingErrorSeverity.Info,
            TitleVi: "Tính năng tắt trong bản Beta",
            MessageVi: label + " đang tắt trong bản Beta Measurement.",
            ActionVi: "Dùng workflow đo sweep / xuất trace hiện có.",
            TitleEn: "Feature disabled in Beta",
            MessageEn: label + " is disabled in the Beta Measurement build.",
            ActionEn: "Use the current sweep measurement and trace export workflow.",
            TechnicalDetail: technicalDetail,
            DateTime.UtcNow);
    }

    /// <summary>
    /// IO-001 Error for a missing input or output choice. Its action sends the user to Settings
    /// before Check I/O, the same recovery path as the ASIO-001 record.
    /// </summary>
    public static UserFacingError BuildNoAudioDeviceSelected(string? technicalDetail = null) =>
        new(
            Code: "IO-001",
            Severity: UserFacingErrorSeverity.Error,
            TitleVi: "Chưa chọn thiết bị âm thanh",
            MessageVi: "Vui lòng chọn Input và Output trước khi đo.",
            ActionVi: "Mở Settings, chọn soundcard input/output, sau đó bấm Check I/O.",
            TitleEn: "No audio device selected",
            MessageEn: "Please select an input and output device before measuring.",
            ActionEn: "Open Settings, select the audio interface input/output, then run Check I/O.",
            TechnicalDetail: technicalDetail,
            DateTime.UtcNow);

    /// <summary>
    /// ASIO-001 Error. The message carries an example driver name as literal text, so changing the
    /// example needs edits to both the Vietnamese and English strings.
    /// </summary>
    public static UserFacingError BuildNoAsioDriverSelected(string? technicalDetail = null) =>
        new(
            Code: "ASIO-001",
            Severity: UserFacingErrorSeverity.Error,
            TitleVi: "Chưa chọn ASIO driver",
            MessageVi: "Chưa có ASIO driver hợp lệ. Cài driver ASIO của soundcard (ví dụ Focusrite USB ASIO) hoặc chọn driver trong Settings.",
            ActionVi: "Mở Settings, chọn ASIO driver đúng với soundcard, rồi bấm Check I/O.",
            TitleEn: "No ASIO driver selected",
            MessageEn: "No valid ASIO driver is available. Install your interface ASIO driver (e.g. Focusrite USB ASIO) or select a driver in Settings.",
            ActionEn: "Open Settings, select the correct ASIO driver for your interface, then run Check I/O.",
            TechnicalDetail: technicalDetail,
            DateTime.UtcNow);

    /// <summary>
    /// ASIO-002 Error. Both languages tell the user to restart after switching between ASIO and
    /// WASAPI, so the text treats a backend change as something that cannot take effect within a
    /// running session.
    /// </summary>
    public static UserFacingError BuildBackendNotApplied(string? technicalDetail = null) =>
        new(
            Code: "ASIO-002",
            Severity: UserFacingErrorSeverity.Error,
            TitleVi: "Backend âm thanh chưa áp dụng",
            MessageVi: "Backend âm thanh chưa áp dụng. Vui lòng khởi động lại phần mềm sau khi đổi ASIO/WASAPI.",
            ActionVi: "Đóng và mở lại phần mềm sau khi đổi backend ASIO/WASAPI, rồi chạy Check I/O.",
            TitleEn: "Audio backend not applied",
            MessageEn: "Audio backend has not been applied. Please restart the app after switching ASIO/WASAPI.",
            ActionEn: "Close and reopen the app after switching the ASIO/WASAPI backend, then run Check I/O.",
            TechnicalDetail: technicalDetail,
            DateTime.UtcNow);

    /// <summary>
    /// Uses the IO family code IO-002, not the ASIO prefix its name suggests. The message lists
    /// three possible causes (busy interface, driver failure, unsupported rate or buffer size)
    /// without choosing one.
    /// </summary>
    public static UserFacingError BuildAsioDriverOpenFailed(string? technicalDetail = null) =>
        new(
            Code: "IO-002",
            Severity: UserFacingErrorSeverity.Error,
            TitleVi: "Không mở được ASIO driver",
            MessageVi: "ASIO driver không mở được — soundcard có thể đang bận, driver lỗi, hoặc sample rate / buffer size không hỗ trợ.",
            ActionVi: "Kiểm tra driver ASIO, đóng app khác đang dùng soundcard, thử sample rate / buffer size khác trong driver control panel.",
            TitleEn: "ASIO driver open failed",
            MessageEn: "The ASIO driver could not be opened — the interface may be busy, the driver failed, or sample rate / buffer size is unsupported.",
            ActionEn: "Check the ASIO driver, close other apps using the interface, and try a different sample rate / buffer size in the driver control panel.",
            TechnicalDetail: technicalDetail,
            DateTime.UtcNow);

    /// <summary>
    /// IO-004 Error for the playback side. Code numbers do not follow source order (IO-004 and
    /// IO-005 come before IO-003 here), so look records up by code, not by position.
    /// </summary>
    public static UserFacingError BuildOutputInitFailed(string? technicalDetail = null) =>
        new(
            Code: "IO-004",
            Severity: UserFacingErrorSeverity.Error,
            TitleVi: "Không mở được Output",
            MessageVi: "Không mở được output âm thanh — kiểm tra driver, kênh phát và thiết bị output.",
            ActionVi: "Kiểm tra driver, output channel, buffer size và quyền thiết bị.",
            TitleEn: "Output init failed",
            MessageEn: "Audio output could not be opened — check the driver, playback channel, and output device.",
            ActionEn: "Check the driver, output channel, buffer size, and device permissions.",
            TechnicalDetail: technicalDetail,
            DateTime.UtcNow);

    /// <summary>
    /// IO-005 Error, the capture-side twin of IO-004. Its action adds Windows microphone
    /// permissions, which the output record replaces with general device permissions.
    /// </summary>
    public static UserFacingError BuildInputInitFailed(string? technicalDetail = null) =>
        new(
            Code: "IO-005",
            Severity: UserFacingErrorSeverity.Error,
            TitleVi: "Không mở được Input",
            MessageVi: "Không mở được input âm thanh — kiểm tra microphone, kênh thu và quyền mic.",
            ActionVi: "Kiểm tra driver, input channel, sample rate và quyền microphone trong Windows.",
            TitleEn: "Input init failed",
            MessageEn: "Audio input could not be opened — check the microphone, capture channel, and mic permissions.",
            ActionEn: "Check the driver, input channel, sample rate, and microphone permissions in Windows.",
            TechnicalDetail: technicalDetail,
            DateTime.UtcNow);

    /// <summary>
    /// Warning rather than Error, unlike the other IO codes shown. The text expects I/O to recover
    /// by itself after reconnection, yet still asks for a Check I/O before measuring.
    /// </summary>
    public static UserFacingError BuildAudioDeviceDisconnected(string? technicalDetail = null) =>
        new(
            Code: "IO-003",
            Severity: UserFacingErrorSeverity.Warning,
            TitleVi: "Soundcard bị rút ra",
            MessageVi: "Soundcard đã mất kết nối. Kiểm tra cáp USB / Thunderbolt, cắm lại soundcard, rồi đợi vài giây để I/O tự nhận lại.",
            ActionVi: "Cắm lại soundcard, đợi driver nhận thiết bị, rồi chạy Check I/O trước khi đo.",
            TitleEn: "Audio device disconnected",
            MessageEn: "The audio interface lost connection. Check the USB / Thunderbolt cable, reconnect the interface, and wait a few seconds for I/O to recover.",
            ActionEn: "Reconnect the interface, wait for the driver to recognize it, then run Check I/O before measuring.",
            TechnicalDetail: technicalDetail,
            DateTime.UtcNow);

    /// <summary>
    /// SWEEP-002 Error for too little captured data. It differs from SWEEP-005, where capture
    /// finished but analysis produced no valid result.
    /// </summary>
    public static UserFacingError BuildSweepCaptureIncomplete(string? technicalDetail = null) =>
        new(
            Code: "SWEEP-002",
            Severity: UserFacingErrorSeverity.Error,
            TitleVi: "Thu sweep chưa đủ",
            MessageVi: "Phép đo sweep chưa thu đủ dữ liệu để phân tích chính xác.",
            ActionVi: "Kiểm tra MIC / REF, chạy Check I/O lại, sau đó đo lại.",
            TitleEn: "Sweep capture incomplete",
            MessageEn: "The sweep capture did not contain enough data for reliable analysis.",
            ActionEn: "Check MIC / REF, run Check I/O again, then measure again.",
            TechnicalDetail: technicalDetail,
            DateTime.UtcNow);

    /// <summary>
    /// Warning because a measurement exists but the match between MIC and REF is weak. The action
    /// names gain, wiring and DSP gate or limiter as things to check, in that order.
    /// </summary>
    public static UserFacingError BuildLowCorrelation(string? technicalDetail = null) =>
        new(
            Code: "SWEEP-003",
            Severity: UserFacingErrorSeverity.Warning,
            TitleVi: "Correlation thấp",
            MessageVi: "Tín hiệu đo và tín hiệu tham chiếu không khớp đủ mạnh.",
            ActionVi: "Kiểm tra dây REF, gain MIC/REF, tắt gate/limiter mạnh trong DSP nếu có, rồi đo lại.",
            TitleEn: "Low correlation",
            MessageEn: "The measured signal does not match the reference strongly enough.",
            ActionEn: "Check REF wiring, MIC/REF gain, bypass strong DSP gate/limiter if needed, then measure again.",
            TechnicalDetail: technicalDetail,
            DateTime.UtcNow);

    /// <summary>
    /// SWEEP-004 Warning about the delay estimate. It is separate from the correlation and capture
    /// codes, so a sweep can raise it alone.
    /// </summary>
    public static UserFacingError BuildDelayUntrusted(string? technicalDetail = null) =>
        new(
            Code: "SWEEP-004",
            Severity: UserFacingErrorSeverity.Warning,
            TitleVi: "Delay chưa đủ tin cậy",
            MessageVi: "Phần mềm chưa xác định được delay đủ chắc để dùng cho phase/alignment.",
            ActionVi: "Bấm Find Delay hoặc đo lại ở mức tín hiệu rõ hơn.",
            TitleEn: "Delay is not trusted",
            MessageEn: "The delay estimate is not reliable enough for phase/alignment.",
            ActionEn: "Run Find Delay or measure again with a clearer signal.",
            TechnicalDetail: technicalDetail,
            DateTime.UtcNow);

    /// <summary>
    /// The text rests on TF = MIC / REF dividing out anything common to both paths. For example, a
    /// filter that cuts 12 dB at some frequency on both paths makes the ratio show 0 dB there,
    /// hiding the filter.
    /// </summary>
    public static UserFacingError BuildReferenceMayBeFiltered(string? technicalDetail = null) =>
        new(
            Code: "ROUTING-007",
            Severity: UserFacingErrorSeverity.Warning,
            TitleVi: "REF có thể đang đi qua filter",
            MessageVi: "Đường REF có dấu hiệu đã đi qua DSP / HPF / crossover, nên đường cắt có thể bị triệt tiêu trong phép đo TF = MIC / REF.",
            ActionVi: "Hãy lấy REF từ dry loopback trước DSP/filter. REF phải là tín hiệu gốc chưa qua HPF/EQ/crossover.",
            TitleEn: "REF may be filtered",
            MessageEn: "The REF path appears to pass through DSP / HPF / crossover, so the filter response may cancel out in TF = MIC / REF.",
            ActionEn: "Use a dry loopback before DSP/filter. REF must be the original unprocessed signal.",
            TechnicalDetail: technicalDetail,
            DateTime.UtcNow);

    /// <summary>
    /// SWEEP-005 Error. Its action points to diagnostics first, because the fixed text gives no
    /// cause and any cause must come through technicalDetail.
    /// </summary>
    public static UserFacingError BuildSweepAnalysisFailed(string? technicalDetail = null) =>
        new(
            Code: "SWEEP-005",
            Severity: UserFacingErrorSeverity.Error,
            TitleVi: "Phân tích sweep thất bại",
            MessageVi: "Phần mềm đã thu tín hiệu nhưng không tạo được kết quả đo hợp lệ.",
            ActionVi: "Kiểm tra log diagnostics, chạy Check I/O lại và đo lại.",
            TitleEn: "Sweep analysis failed",
            MessageEn: "The app captured audio but could not produce a valid measurement result.",
            ActionEn: "Check diagnostics, run Check I/O again, then measure again.",
            TechnicalDetail: technicalDetail,
            DateTime.UtcNow);
}
