/*
 * Turns audio I/O failures into user-facing errors built by UserFacingErrorAdvisor. It handles
 * three kinds of input. Free-text preflight blocking messages are matched against exact strings
 * and case-insensitive substrings, and preflight issue codes go through a switch. Init exceptions
 * are first classified into an AudioInitFailureKind by InferInitFailureKind, then mapped by
 * ResolveInitFailure. All methods are stateless, and only TryResolvePreFlightIssue can return
 * null.
 */
using MineLix.Models;

namespace MineLix.Services.Diagnostics;

/// <summary>Maps audio I/O preflight and init failures to user-facing errors.</summary>
public static class AudioIoUserErrorResolver
{
    /// <summary>
    /// The checks run in a fixed order (no ASIO driver, then backend not applied, then no device),
    /// and the first match wins. So a message containing both "No ASIO driver" and "select audio
    /// device" yields the ASIO error.
    /// </summary>
    public static UserFacingError ResolvePreflightBlockingMessage(string? blockingMessage, string? technicalDetail)
    {
        if (!string.IsNullOrWhiteSpace(blockingMessage))
        {
            if (IsNoAsioDriverMessage(blockingMessage))
            {
                return UserFacingErrorAdvisor.BuildNoAsioDriverSelected(technicalDetail);
            }

            if (IsBackendNotAppliedMessage(blockingMessage))
            {
                return UserFacingErrorAdvisor.BuildBackendNotApplied(technicalDetail);
            }

            if (IsNoAudioDeviceMessage(blockingMessage))
            {
                return UserFacingErrorAdvisor.BuildNoAudioDeviceSelected(technicalDetail);
            }
        }

        // Null, blank and unmatched messages all fall back to the backend-not-applied error, so
        // this method never returns null.
        return UserFacingErrorAdvisor.BuildBackendNotApplied(technicalDetail);
    }

    public static UserFacingError? TryResolvePreFlightIssue(string? issueCode, string? technicalDetail)
    {
        // Codes are matched exactly and case-sensitively. Null or unknown codes return null,
        // leaving the caller to choose a fallback.
        return issueCode switch
        {
            "io.no_input_devices" or "io.no_output_devices" or "io.mic_not_in_list" or "io.output_not_in_list"
                => UserFacingErrorAdvisor.BuildNoAudioDeviceSelected(technicalDetail),
            "io.asio_no_drivers" or "io.asio_driver_not_selected" or "io.asio_endpoints_unresolved"
                => UserFacingErrorAdvisor.BuildNoAsioDriverSelected(technicalDetail),
            _ => null
        };
    }

    public static UserFacingError ResolveInitFailure(AudioInitFailureKind kind, string? technicalDetail)
    {
        // Any kind other than AsioDriverOpen and Input, including Output, maps to the output-init
        // error.
        return kind switch
        {
            AudioInitFailureKind.AsioDriverOpen => UserFacingErrorAdvisor.BuildAsioDriverOpenFailed(technicalDetail),
            AudioInitFailureKind.Input => UserFacingErrorAdvisor.BuildInputInitFailed(technicalDetail),
            _ => UserFacingErrorAdvisor.BuildOutputInitFailed(technicalDetail)
        };
    }

    /// <summary>
    /// The order is: ASIO driver test, then input keywords, then output keywords, then the hint. A
    /// message like "cannot open input on output device" hits "input" first and is classed as
    /// Input.
    /// </summary>
    public static AudioInitFailureKind InferInitFailureKind(Exception ex, bool inputPhaseHint = false)
    {
        if (IsAsioDriverOpenFailure(ex))
        {
            return AudioInitFailureKind.AsioDriverOpen;
        }

        // GetBaseException reaches the innermost exception, so wrapper messages are not examined.
        // The keywords are plain substring tests, so "microphone" also matches "mic".
        var message = ex.GetBaseException().Message;
        if (message.Contains("input", StringComparison.OrdinalIgnoreCase)
            || message.Contains("capture", StringComparison.OrdinalIgnoreCase)
            || message.Contains("recording", StringComparison.OrdinalIgnoreCase)
            || message.Contains("mic", StringComparison.OrdinalIgnoreCase))
        {
            return AudioInitFailureKind.Input;
        }

        if (message.Contains("output", StringComparison.OrdinalIgnoreCase)
            || message.Contains("playback", StringComparison.OrdinalIgnoreCase)
            || message.Contains("render", StringComparison.OrdinalIgnoreCase))
        {
            return AudioInitFailureKind.Output;
        }

        // With no keyword match the caller's hint decides, and the default of false gives Output.
        return inputPhaseHint ? AudioInitFailureKind.Input : AudioInitFailureKind.Output;
    }

    public static bool IsAsioDriverOpenFailure(Exception ex)
    {
        // The type is matched by name text rather than by reference, so any exception whose full
        // name contains "AsioException" counts. A null FullName is treated as empty.
        if ((ex.GetType().FullName ?? string.Empty).Contains("AsioException", StringComparison.Ordinal))
        {
            return true;
        }

        var message = ex.GetBaseException().Message;
        // Either the phrase "ASIO driver" or both words anywhere in the innermost message counts,
        // case-insensitively. For example, "driver for ASIO failed" matches.
        return message.Contains("ASIO driver", StringComparison.OrdinalIgnoreCase)
            || (message.Contains("ASIO", StringComparison.OrdinalIgnoreCase)
                && message.Contains("driver", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsNoAsioDriverMessage(string message)
    {
        // The exact ordinal comparison is tried first. The two substring checks that follow ignore
        // case.
        return string.Equals(message, "No ASIO driver found. Install Focusrite USB ASIO driver.", StringComparison.Ordinal)
            || message.Contains("No ASIO driver", StringComparison.OrdinalIgnoreCase)
            || message.Contains("No ASIO device", StringComparison.OrdinalIgnoreCase);
    }

    private static bool IsBackendNotAppliedMessage(string message)
    {
        // "Restart" and "backend" may appear anywhere in the message and in either order.
        return string.Equals(message, "Smaart ASIO TF selected but active backend is still WASAPI. Restart & Apply ASIO required.", StringComparison.Ordinal)
            || message.Contains("Backend mismatch", StringComparison.OrdinalIgnoreCase)
            || (message.Contains("Restart", StringComparison.OrdinalIgnoreCase)
                && message.Contains("backend", StringComparison.OrdinalIgnoreCase));
    }

    private static bool IsNoAudioDeviceMessage(string message)
    {
        // English and Vietnamese phrases are both accepted, all compared case-insensitively.
        return message.Contains("Select mic input and output", StringComparison.OrdinalIgnoreCase)
            || message.Contains("select audio device", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Output device not available", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Chọn Input", StringComparison.OrdinalIgnoreCase)
            || message.Contains("Không có thiết bị input", StringComparison.OrdinalIgnoreCase);
    }
}
