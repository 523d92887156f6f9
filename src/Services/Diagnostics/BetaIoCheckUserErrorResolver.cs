/*
 * Maps Check I/O gate states, check results and preflight codes to user-facing errors from
 * UserFacingErrorAdvisor. ResolveMeasureGateBlock always returns an error for a blocked
 * measurement, while the TryResolve methods return null when there is nothing to report.
 */
using MineLix.Models;

namespace MineLix.Services.Diagnostics;

/// <summary>Maps Check I/O gate states and results to user-facing errors.</summary>
public static class BetaIoCheckUserErrorResolver
{
    /// <summary>
    /// States are checked in order: Checking, then a passed check whose stored fingerprint differs
    /// from the current one, then Fail or Error, otherwise check-required. A Pass with a blank
    /// stored fingerprint, or with matching fingerprints, falls through to check-required.
    /// </summary>
    public static UserFacingError ResolveMeasureGateBlock(
        BetaIoCheckState state,
        string? storedFingerprint,
        string? currentFingerprint,
        string? technicalDetail)
    {
        if (state == BetaIoCheckState.Checking)
        {
            return UserFacingErrorAdvisor.BuildCheckIoInProgress(technicalDetail);
        }

        // The comparison is ordinal, so a null current fingerprint against a non-blank stored one
        // counts as a routing change.
        if (state == BetaIoCheckState.Pass
            && !string.IsNullOrWhiteSpace(storedFingerprint)
            && !string.Equals(storedFingerprint, currentFingerprint, StringComparison.Ordinal))
        {
            return UserFacingErrorAdvisor.BuildRoutingChanged(technicalDetail);
        }

        if (state is BetaIoCheckState.Fail or BetaIoCheckState.Error)
        {
            return UserFacingErrorAdvisor.BuildCheckIoFailed(
                "Check I/O chưa đạt. Vui lòng kiểm tra MIC / REF / OUT rồi thử lại.",
                "Check I/O did not pass. Please verify MIC / REF / OUT and try again.",
                technicalDetail);
        }

        return UserFacingErrorAdvisor.BuildCheckIoRequired(technicalDetail);
    }

    public static UserFacingError? TryResolveCheckIoResultFailure(BetaIoCheckResult result, string? technicalDetail)
    {
        if (result.State == BetaIoCheckState.Pass)
        {
            return null;
        }

        if (IsMicRefSameChannelResult(result))
        {
            return UserFacingErrorAdvisor.BuildMicRefSameChannel(technicalDetail);
        }

        // result.MessageVi is passed as both message arguments.
        return UserFacingErrorAdvisor.BuildCheckIoFailed(result.MessageVi, result.MessageVi, technicalDetail);
    }

    public static bool IsMicRefSameChannelResult(BetaIoCheckResult result)
    {
        // Either the duplicate-routing flag or an exact ordinal match on the fixed message marks
        // the result as same-channel.
        return result.IsDuplicateRefMicRouting
            || string.Equals(result.MessageVi, "REF và MIC không được trùng kênh.", StringComparison.Ordinal);
    }

    public static UserFacingError? TryResolvePreFlightIssue(string? issueCode, string? technicalDetail)
    {
        return issueCode is "ref.same_as_mic" or "ref.same_channel_opened"
            ? UserFacingErrorAdvisor.BuildMicRefSameChannel(technicalDetail)
            : null;
    }
}
