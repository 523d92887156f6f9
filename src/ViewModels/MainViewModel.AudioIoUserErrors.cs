/*
 * Turns audio I/O, export/import, Check IO and routing problems into UserFacingError values and
 * routes them to the user. Audio errors get a one-line key=value technical detail built from the
 * current backend, driver, devices, sample rate and buffer size. AudioIoUserErrorResolver maps
 * them, and ShowUserFacingError shows them with the audio log. ExportImportUserErrorResolver maps
 * export/import errors, which are then remembered, written to the export log and optionally
 * toasted. A remembered ROUTING-001 error is dropped from that state once operator routing becomes
 * valid again.
 */
using System.Windows;
using MineLix.Models;
using MineLix.Services.Audio;
using MineLix.Services.Diagnostics;

namespace MineLix.ViewModels;

public partial class MainViewModel
{
    /// <summary>
    /// Builds one line such as backend=… driver=— output=… input=… sampleRate=48000 bufferSize=—
    /// context=start. The phase= field is appended only when phase has non-whitespace text, and
    /// exception= only when an exception is passed.
    /// </summary>
    internal string BuildAudioIoTechnicalDetail(
        string context,
        Exception? ex = null,
        string? phase = null)
    {
        // The selected backend name wins; the adapter's Kind name is used only when no backend
        // name is selected.
        var backend = SelectedAudioBackendName ?? _audioBackendAdapter.Kind.ToString();
        // A driver name is reported only for the Smaart ASIO measurement setup; in any other setup
        // the field is an em dash even if a driver is selected.
        var driver = IsSmaartAsioMeasurementSetup
            ? SelectedAsioDriverName ?? "—"
            : "—";
        var output = SelectedOutput?.DisplayName ?? "—";
        var input = SelectedMic?.DisplayName ?? "—";
        // The cast to int truncates any fractional part of the rate parsed from
        // SelectedSampleRate.
        var sampleRate = (int)ParseSampleRateHz(SelectedSampleRate);
        // Only an AsioDuplexAudioEngine supplies a buffer size. Any other engine, or an ASIO
        // engine whose size is still null, gives an em dash.
        var bufferSize = _audioEngine is AsioDuplexAudioEngine asio
            ? asio.AsioBufferSizeSamples?.ToString() ?? "—"
            : "—";

        var detail =
            $"backend={backend} driver={driver} output={output} input={input} " +
            $"sampleRate={sampleRate} bufferSize={bufferSize} context={context}";
        if (!string.IsNullOrWhiteSpace(phase))
        {
            detail += $" phase={phase}";
        }

        if (ex is not null)
        {
            detail += $" exception={ShortError(ex)}";
        }

        return detail;
    }

    /// <summary>
    /// Uses the audio log and defaults to a modal dialog, while the init-failure paths below
    /// default to non-modal.
    /// </summary>
    internal void EmitNoAudioDeviceSelected(string context, bool modal = true)
    {
        var detail = BuildAudioIoTechnicalDetail(context);
        ShowUserFacingError(
            UserFacingErrorAdvisor.BuildNoAudioDeviceSelected(technicalDetail: detail),
            modal: modal,
            useAudioLog: true);
    }

    internal void EmitAudioInitFailure(
        AudioInitFailureKind kind,
        Exception ex,
        string context,
        bool modal = false)
    {
        // The failure kind's name is passed as the phase, so the detail records both the caller's
        // context and the kind.
        var detail = BuildAudioIoTechnicalDetail(context, ex, kind.ToString());
        var error = AudioIoUserErrorResolver.ResolveInitFailure(kind, technicalDetail: detail);
        ShowUserFacingError(error, modal: modal, useAudioLog: true);
    }

    internal void EmitAudioInitFailureFromException(
        Exception ex,
        string context,
        bool inputPhaseHint = false,
        bool modal = false)
    {
        // Lets callers that only hold an exception have the resolver infer the kind;
        // inputPhaseHint is forwarded to that inference unchanged.
        var kind = AudioIoUserErrorResolver.InferInitFailureKind(ex, inputPhaseHint);
        EmitAudioInitFailure(kind, ex, context, modal);
    }

    internal void ShowAudioBackendBlockingError(string contextLabel)
    {
        // Shows nothing when the backend validates for measurement. Otherwise the validation error
        // becomes a blocking modal whose context is prefixed, e.g. contextLabel sweep gives
        // context=backend_preflight_sweep.
        if (TryValidateAudioBackendForMeasure(out var backendError))
        {
            return;
        }

        var detail = BuildAudioIoTechnicalDetail(
            $"backend_preflight_{contextLabel}",
            ex: null);
        var error = AudioIoUserErrorResolver.ResolvePreflightBlockingMessage(
            backendError,
            technicalDetail: detail);
        ShowUserFacingError(error, modal: true, useAudioLog: true);
    }

    internal void ShowExportImportUserError(
        UserFacingError error,
        bool toast = true,
        bool replaceStatusMessage = true)
    {
        // The error is remembered and logged before the toast check, so toast false still updates
        // LastUserFacingError and the export log. StatusMessage is replaced only when a toast is
        // shown and replaceStatusMessage is true.
        RememberUserFacingError(error);
        DiagnosticLog.Export(UserFacingErrorLogFormatter.Format(error));

        if (!toast)
        {
            return;
        }

        // The toast reads as code, title and action, e.g. "CODE: Title — Action".
        PushToast($"{error.Code}: {error.TitleVi} — {error.ActionVi}");

        if (replaceStatusMessage)
        {
            StatusMessage = FormatUserFacingErrorText(error);
        }
    }

    internal void EmitNoMeasurementToExport(string format, bool lastSweepValid)
    {
        var error = ExportImportUserErrorResolver.ResolveNoMeasurementToExport(format, lastSweepValid);
        ShowExportImportUserError(error);
    }

    internal void EmitCannotWriteExportFile(
        string path,
        string format,
        Exception ex,
        TraceExportMetadata metadata)
    {
        // PhaseType and DelayCompensated are fixed here and are not taken from the metadata.
        var error = ExportImportUserErrorResolver.ResolveCannotWriteExportFile(
            new ExportImportUserErrorResolver.ExportWriteContext(
                path,
                format,
                ShortError(ex),
                metadata.SmartMeasureFinalMode,
                metadata.Polarity,
                PhaseType: "RawTfWrapped",
                DelayCompensated: false,
                LastSweepValid: LastSweepValid));
        ShowExportImportUserError(error);
    }

    /// <summary>
    /// No value is given for the context's fourth field; it is passed as null.
    /// </summary>
    internal void EmitImportFailure(string filePath, string errorMessage, string parser)
    {
        var error = ExportImportUserErrorResolver.ResolveImportFailure(
            new ExportImportUserErrorResolver.ImportFailureContext(
                filePath,
                errorMessage,
                parser,
                null));
        ShowExportImportUserError(error);
    }

    internal void EmitExportFileTooDenseForSmaartV9(int pointCount, string format)
    {
        var error = ExportImportUserErrorResolver.ResolveExportFileTooDenseForSmaartV9(
            pointCount,
            format);
        // Shows a toast but leaves StatusMessage unchanged.
        ShowExportImportUserError(error, toast: true, replaceStatusMessage: false);
    }

    /// <summary>
    /// Both beta export-disabled paths use the defaults, so each one toasts and replaces
    /// StatusMessage.
    /// </summary>
    internal void EmitBetaPeqExportDisabled(string context)
    {
        ShowExportImportUserError(
            ExportImportUserErrorResolver.ResolveBetaPeqExportDisabled(context));
    }

    internal void EmitBetaFirExportDisabled(string context)
    {
        ShowExportImportUserError(
            ExportImportUserErrorResolver.ResolveBetaFirExportDisabled(context));
    }

    /// <summary>
    /// Sets the backing field directly and raises change notification for LastUserFacingError,
    /// LastUserFacingErrorCode and LastUserFacingErrorText so all three bindings refresh together.
    /// </summary>
    private void RememberUserFacingError(UserFacingError error)
    {
        _lastUserFacingError = error;
        OnPropertyChanged(nameof(LastUserFacingError));
        OnPropertyChanged(nameof(LastUserFacingErrorCode));
        OnPropertyChanged(nameof(LastUserFacingErrorText));
    }

    /// <summary>
    /// Clears a stale ROUTING-001 session error once the operator IO routing
    /// is valid for measurement.
    /// </summary>
    internal void ClearStaleDuplicateRefMicUserErrorIfRoutingOk()
    {
        // Only a remembered ROUTING-001 error is eligible; any other code, or no remembered error,
        // is left alone.
        if (_lastUserFacingError?.Code != "ROUTING-001")
        {
            return;
        }

        // While routing is still invalid for the action, the error stays visible.
        if (!IsOperatorIoRoutingValidForAction())
        {
            return;
        }

        // Raises the same three notifications as RememberUserFacingError so the bound views clear
        // together.
        _lastUserFacingError = null;
        OnPropertyChanged(nameof(LastUserFacingError));
        OnPropertyChanged(nameof(LastUserFacingErrorCode));
        OnPropertyChanged(nameof(LastUserFacingErrorText));
    }

    /// <summary>
    /// Produces four blocks separated by blank lines: title, message, the labelled action and the
    /// labelled code.
    /// </summary>
    internal static string FormatUserFacingErrorText(UserFacingError error) =>
        $"{error.TitleVi}\n\n" +
        $"{error.MessageVi}\n\n" +
        $"Cách xử lý: {error.ActionVi}\n\n" +
        $"Mã lỗi: {error.Code}";

    internal string BuildBetaIoCheckGateTechnicalDetail(string contextLabel)
    {
        var backend = SelectedAudioBackendName ?? _audioBackendAdapter.Kind.ToString();
        var driver = IsSmaartAsioMeasurementSetup
            ? SelectedAsioDriverName ?? "—"
            : "—";
        var routingFingerprint = BuildBetaIoCheckRoutingFingerprint();
        // fingerprintMatch is true only when a Check IO fingerprint has been stored and equals the
        // current routing fingerprint under ordinal comparison; an empty or whitespace stored
        // value gives false.
        var fingerprintMatch = !string.IsNullOrWhiteSpace(_betaIoCheckRoutingFingerprint) &&
                               string.Equals(_betaIoCheckRoutingFingerprint, routingFingerprint, StringComparison.Ordinal);

        return
            $"backend={backend} driver={driver} routing=\"{BuildBetaIoRoutingLogText()}\" " +
            $"checkIoState={_betaIoCheckState} fingerprintMatch={fingerprintMatch} " +
            $"signalType={SelectedSignalType} context={contextLabel}";
    }

    private void EmitCheckIoResultUserError(BetaIoCheckResult result)
    {
        // The last stereo detail is appended after a single space only when it has non-whitespace
        // text.
        var stereoSuffix = string.IsNullOrWhiteSpace(_betaIoCheckLastStereoDetail) ? string.Empty : " " + _betaIoCheckLastStereoDetail;
        var detail =
            $"backend={result.BackendName ?? "—"} driver={result.DriverName ?? "—"} " +
            $"micCh={result.MicChannel} refCh={result.RefChannel} outCh={result.OutputChannel} " +
            $"state={result.State}{stereoSuffix}";

        // When the resolver returns null, nothing is shown; otherwise the error is shown
        // non-modally through the audio log.
        var error = BetaIoCheckUserErrorResolver.TryResolveCheckIoResultFailure(result, detail);
        if (error is not null)
        {
            ShowUserFacingError(error, modal: false, useAudioLog: true);
        }
    }

    /// <summary>
    /// Critical uses the Error icon too. Any other severity falls back to Information.
    /// </summary>
    private static MessageBoxImage ResolveMessageBoxImage(UserFacingErrorSeverity severity) =>
        severity switch
        {
            UserFacingErrorSeverity.Warning => MessageBoxImage.Warning,
            UserFacingErrorSeverity.Error or UserFacingErrorSeverity.Critical => MessageBoxImage.Error,
            _ => MessageBoxImage.Information
        };
}
