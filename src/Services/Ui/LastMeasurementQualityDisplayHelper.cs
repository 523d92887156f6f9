/*
 * Maps the coarse quality snapshot of the last measurement, along with a few live flags, to fixed
 * operator strings and status kinds for the chart overlay, the status suffix, the post-sweep hint,
 * status pills and toasts. The methods keep no state. Most of them treat a null snapshot as
 * neutral, but ResolveIdleLivePillKind maps null to Warning, and the toast methods map it to a
 * generic invalid message. Failure detail passes through FormatMeasurementInvalidToast, which
 * prefers the failure reason over the summary line. The level figures in the compact line come
 * from MeasurementCaptureLevelDiagnosticsHelper.
 */
using MineLix.Models;
using MineLix.Services.Measurement;

namespace MineLix.Services.Ui;

/// <summary>Stable coarse overlay lines; never uses live RMS as a last-measurement quality source.</summary>
public static class LastMeasurementQualityDisplayHelper
{
    public static string ResolveChartOverlayStatus(
        bool isMeasuring,
        bool lastSweepValid,
        LastMeasurementQualitySnapshot? snapshot)
    {
        // An active measurement takes precedence over sweep validity and over whatever snapshot is
        // held.
        if (isMeasuring)
        {
            return "Measuring…";
        }

        // If the sweep is invalid or there is no snapshot, the overlay is blank even when the
        // snapshot kind is Pass.
        if (!lastSweepValid || snapshot is null)
        {
            return string.Empty;
        }

        // lastSweepValid is always true at this point because of the return above, so the default
        // arm shows "Measurement complete" for kinds such as NotRun or Measuring.
        return snapshot.Kind switch
        {
            LastMeasurementQualityKind.Pass => "Measurement complete",
            LastMeasurementQualityKind.Warning => "Preview — check REF/MIC/coherence",
            LastMeasurementQualityKind.Fail => "Preview — invalid measurement",
            _ => lastSweepValid ? "Measurement complete" : string.Empty
        };
    }

    /// <summary>
    /// The leading " · " lets the result be appended to existing status text; Pass and unlisted
    /// kinds add nothing.
    /// </summary>
    public static string ResolveCleanChartStatusSuffix(LastMeasurementQualitySnapshot? snapshot)
    {
        if (snapshot is null)
        {
            return string.Empty;
        }

        return snapshot.Kind switch
        {
            LastMeasurementQualityKind.Pass => string.Empty,
            LastMeasurementQualityKind.Warning => " · quality warning",
            LastMeasurementQualityKind.Fail => " · invalid capture",
            _ => string.Empty
        };
    }

    /// <summary>
    /// Order of precedence: hint turned off, then an idle Pass/Warning summary, then any Fail
    /// snapshot, then the idle low-level reassurance, otherwise null.
    /// </summary>
    public static string? ResolvePostSweepSignalHint(
        bool showHint,
        bool isIdleAfterSweep,
        LastMeasurementQualitySnapshot? lastQuality,
        LiveSignalBand refBand,
        LiveSignalBand micBand,
        bool refMeterIsInternal)
    {
        if (!showHint)
        {
            return null;
        }

        if (isIdleAfterSweep && lastQuality is { Kind: LastMeasurementQualityKind.Pass or LastMeasurementQualityKind.Warning })
        {
            // With the internal REF meter the tag reads "INT" instead of the snapshot's REF band.
            var refTag = refMeterIsInternal ? "INT" : FormatBandTag(lastQuality.RefBand);
            var micTag = FormatBandTag(lastQuality.MicBand);
            var baseMessage = $"Post-sweep idle is normal. Last measurement REF/MIC: {refTag}/{micTag}.";
            if (lastQuality.Kind == LastMeasurementQualityKind.Warning)
            {
                return baseMessage + " " + lastQuality.SummaryLine;
            }

            return baseMessage;
        }

        if (lastQuality?.Kind == LastMeasurementQualityKind.Fail)
        {
            // A Fail snapshot gives a hint even when not idle after the sweep; FailureReason is
            // used first and SummaryLine is the fallback.
            return lastQuality.FailureReason ?? lastQuality.SummaryLine;
        }

        // This uses the live bands, not the snapshot's bands; each `is … or …` pattern binds
        // before `&&`, so both REF and MIC must be NoSignal or Low, and only with an external REF
        // meter.
        if (isIdleAfterSweep &&
            !refMeterIsInternal &&
            refBand is LiveSignalBand.NoSignal or LiveSignalBand.Low &&
            micBand is LiveSignalBand.NoSignal or LiveSignalBand.Low)
        {
            return "Post-sweep idle — low level is normal.";
        }

        return null;
    }

    /// <summary>
    /// A null snapshot and any unlisted kind both map to Ready.
    /// </summary>
    public static OperatorStatusKind ResolvePostSweepLevelsKind(LastMeasurementQualitySnapshot? snapshot)
    {
        if (snapshot is null)
        {
            return OperatorStatusKind.Ready;
        }

        return snapshot.Kind switch
        {
            LastMeasurementQualityKind.Fail => OperatorStatusKind.Fail,
            LastMeasurementQualityKind.Warning => OperatorStatusKind.Warning,
            LastMeasurementQualityKind.Pass => OperatorStatusKind.Ready,
            _ => OperatorStatusKind.Ready
        };
    }

    public static OperatorStatusKind ResolveIdleLivePillKind(LastMeasurementQualitySnapshot? snapshot)
    {
        // Only Pass and Warning give Ready; a null snapshot, Fail, Measuring and NotRun all give
        // Warning.
        return snapshot?.Kind is LastMeasurementQualityKind.Pass or LastMeasurementQualityKind.Warning
            ? OperatorStatusKind.Ready
            : OperatorStatusKind.Warning;
    }

    /// <summary>Green/warn/red footer copy after a sweep completes (coarse quality only).</summary>
    public static string FormatMeasurementCompleteToast(LastMeasurementQualitySnapshot? snapshot)
    {
        // A null snapshot falls to the default arm and gets the generic routing/gain message.
        return snapshot?.Kind switch
        {
            LastMeasurementQualityKind.Pass => "Measurement complete — review curves & Suggested EQ.",
            LastMeasurementQualityKind.Warning =>
                "Measurement warning — preview chart; check levels before Suggest EQ.",
            LastMeasurementQualityKind.Fail => FormatMeasurementInvalidToast(
                snapshot.FailureReason,
                snapshot.SummaryLine),
            _ => "Measurement invalid — check REF/MIC routing and gain, then Measure Again."
        };
    }

    /// <summary>
    /// Order: a valid sweep always uses the snapshot toast, a Warning snapshot keeps its warning
    /// toast even after an invalid sweep, then errorSummary, then a Fail snapshot, then the generic
    /// message.
    /// </summary>
    public static string FormatSweepMeasureOutcomeToast(
        bool lastSweepValid,
        LastMeasurementQualitySnapshot? snapshot,
        string? errorSummary)
    {
        if (lastSweepValid)
        {
            return FormatMeasurementCompleteToast(snapshot);
        }

        if (snapshot?.Kind == LastMeasurementQualityKind.Warning)
        {
            return FormatMeasurementCompleteToast(snapshot);
        }

        if (!string.IsNullOrWhiteSpace(errorSummary))
        {
            // The summary is passed as both arguments, so it becomes the trimmed detail; for
            // example "  REF silent " gives "Measurement invalid — REF silent".
            return FormatMeasurementInvalidToast(errorSummary, errorSummary);
        }

        if (snapshot?.Kind == LastMeasurementQualityKind.Fail)
        {
            return FormatMeasurementCompleteToast(snapshot);
        }

        return "Measurement invalid — check REF/MIC routing and gain, then Measure Again.";
    }

    private static string FormatMeasurementInvalidToast(string? failureReason, string? summaryLine)
    {
        // Null or whitespace-only text counts as missing, so a blank failure reason falls back to
        // the summary line.
        var detail = !string.IsNullOrWhiteSpace(failureReason)
            ? failureReason.Trim()
            : !string.IsNullOrWhiteSpace(summaryLine)
                ? summaryLine.Trim()
                : null;

        return detail is null
            ? "Measurement invalid — check REF/MIC routing and gain, then Measure Again."
            : $"Measurement invalid — {detail}";
    }

    /// <summary>
    /// Suppress DSP path FAIL paint when last sweep coarse quality is pass (e.g. stale LSP alias audit).
    /// </summary>
    public static bool ShouldSuppressDspPathFailStatus(LastMeasurementQualitySnapshot? snapshot)
    {
        // Only Pass suppresses the message; a null snapshot returns false.
        return snapshot?.Kind == LastMeasurementQualityKind.Pass;
    }

    private static string FormatBandTag(LiveSignalBand band)
    {
        // Any band value not listed here shows as an em dash.
        return band switch
        {
            LiveSignalBand.NoSignal => "MISS",
            LiveSignalBand.Low => "LOW",
            LiveSignalBand.Good => "OK",
            LiveSignalBand.High => "HOT",
            LiveSignalBand.Clip => "CLIP",
            _ => "—"
        };
    }

    /// <summary>
    /// The snapshot must not be null, because Kind is read directly without a null check.
    /// </summary>
    public static string FormatLastQualityCompactLine(LastMeasurementQualitySnapshot snapshot)
    {
        if (snapshot.Kind == LastMeasurementQualityKind.Measuring)
        {
            return "Capture quality: measuring…";
        }

        if (snapshot.Kind == LastMeasurementQualityKind.NotRun)
        {
            return string.Empty;
        }

        var levels = MeasurementCaptureLevelDiagnosticsHelper.BuildLevelsSummaryLine(
            snapshot.RefPeakDbfs,
            snapshot.RefRmsDbfs,
            snapshot.MicPeakDbfs,
            snapshot.MicRmsDbfs,
            snapshot.RefMeterIsInternal);

        if (snapshot.Kind == LastMeasurementQualityKind.Fail)
        {
            // A Fail result joins the level summary to the failure reason, falling back to the
            // summary line when there is no reason.
            var reason = snapshot.FailureReason ?? snapshot.SummaryLine;
            return levels + " · " + reason;
        }

        return levels + " · " + snapshot.SummaryLine;
    }
}
